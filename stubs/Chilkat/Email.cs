// Stands in for the Chilkat mail library's Email (hands on to MailKit): wraps a MimeKit MimeMessage.
using System;
using System.Linq;
using MimeKit;
using MimeKit.Utils;

namespace Chilkat
{
    /// <summary>
    /// One email as fetched by <see cref="Imap"/>: the whole message, or only its headers after
    /// <see cref="Imap.FetchSingleHeader"/>.
    /// </summary>
    public class Email
    {
        private readonly MimeMessage _message;
        private readonly DateTimeOffset? _internalDate;

        internal Email(MimeMessage message, DateTimeOffset? internalDate)
        {
            _message = message;
            _internalDate = internalDate;
        }

        /// <summary>Set by <see cref="GetDt"/>: false when the message has no readable Date header.</summary>
        public bool LastMethodSuccess { get; private set; } = true;

        /// <summary>
        /// The Date header as local time; when the message has no readable Date header, the server's
        /// received (internal) date if it was fetched, else DateTime.MinValue.
        /// </summary>
        public DateTime EmailDate
        {
            get
            {
                if (TryGetDate(out DateTimeOffset date))
                    return date.LocalDateTime;
                return _internalDate.HasValue ? _internalDate.Value.LocalDateTime : DateTime.MinValue;
            }
        }

        /// <summary>The Date header; null (and LastMethodSuccess false) when there is none that parses.</summary>
        public CkDateTime GetDt()
        {
            LastMethodSuccess = TryGetDate(out DateTimeOffset date);
            return LastMethodSuccess ? new CkDateTime(date) : null;
        }

        /// <summary>The message's UID on the IMAP server it was fetched from by UID; 0 otherwise.</summary>
        public uint ImapUid { get; internal set; }

        /// <summary>The decoded subject; empty when there is none.</summary>
        public string Subject => _message.Subject ?? "";

        /// <summary>The first sender as "Name &lt;address&gt;", or the bare address when it has no name; empty when there is none.</summary>
        public string From
        {
            get
            {
                MailboxAddress from = FirstFrom();
                if (from == null)
                    return "";
                return string.IsNullOrEmpty(from.Name) ? from.Address : from.Name + " <" + from.Address + ">";
            }
        }

        /// <summary>The first sender's address; empty when there is none.</summary>
        public string FromAddress => FirstFrom()?.Address ?? "";

        /// <summary>The plain-text body, or the HTML body when there is no plain text; empty when there is neither.</summary>
        public string Body => _message.TextBody ?? _message.HtmlBody ?? "";

        /// <summary>Whether the message has an HTML body.</summary>
        public bool HasHtmlBody()
        {
            return _message.HtmlBody != null;
        }

        /// <summary>The HTML body; null when there is none.</summary>
        public string GetHtmlBody()
        {
            return _message.HtmlBody;
        }

        private MailboxAddress FirstFrom()
        {
            return _message.From.Mailboxes.FirstOrDefault();
        }

        private bool TryGetDate(out DateTimeOffset date)
        {
            string value = _message.Headers[HeaderId.Date];
            date = default(DateTimeOffset);
            return !string.IsNullOrEmpty(value) && DateUtils.TryParse(value, out date);
        }
    }
}
