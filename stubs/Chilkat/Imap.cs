// Stands in for the Chilkat mail library's Imap client: hands on to MailKit's ImapClient.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Proxy;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace Chilkat
{
    /// <summary>
    /// An IMAP session. Every method sets <see cref="LastMethodSuccess"/> and <see cref="LastErrorText"/>;
    /// none throws: a failure returns false or null and puts the reason in LastErrorText.
    /// </summary>
    public class Imap
    {
        internal const string UnlockRefusal =
            "UnlockComponent: this is a stand-in for the Chilkat library (it hands on to MailKit) and cannot be unlocked; " +
            "it holds no licence and checks no unlock code. Its other methods work without unlocking.";

        private ImapClient _client;
        private IMailFolder _folder;
        private string _host = "";
        private int _readTimeout = 30;

        /// <summary>Kept for the caller; this stand-in keeps no session log.</summary>
        public bool KeepSessionLog { get; set; }

        /// <summary>Kept for the caller; this stand-in writes no log.</summary>
        public bool VerboseLogging { get; set; }

        /// <summary>Kept for the caller, which turns it off; Connect follows Ssl and StartTls.</summary>
        public bool AutoFix { get; set; }

        /// <summary>Connect with implicit TLS (IMAPS).</summary>
        public bool Ssl { get; set; }

        /// <summary>Connect in plain text and then require STARTTLS (when Ssl is false).</summary>
        public bool StartTls { get; set; }

        /// <summary>The server port Connect uses.</summary>
        public int Port { get; set; } = 143;

        /// <summary>When true, FetchSingle leaves messages unread; when false it marks each fetched message \Seen.</summary>
        public bool PeekMode { get; set; }

        /// <summary>Seconds to wait for the connection (and greeting/TLS handshake); 0 or less waits without limit.</summary>
        public int ConnectTimeout { get; set; } = 30;

        /// <summary>Seconds to wait on each read or write once connected; 0 or less waits without limit.</summary>
        public int ReadTimeout
        {
            get { return _readTimeout; }
            set
            {
                _readTimeout = value;
                if (_client != null)
                    _client.Timeout = Milliseconds(value);
            }
        }

        /// <summary>"XOAUTH2" logs in with an OAuth 2 access token in the password slot; anything else logs in by password (IMAP LOGIN).</summary>
        public string AuthMethod { get; set; } = "LOGIN";

        /// <summary>The proxy's auth method (e.g. "Basic"); MailKit's HTTP proxy client sends Basic credentials.</summary>
        public string HttpProxyAuthMethod { get; set; } = "";

        /// <summary>The proxy user's domain, if any.</summary>
        public string HttpProxyDomain { get; set; } = "";

        /// <summary>An HTTP CONNECT proxy to go through; none when empty.</summary>
        public string HttpProxyHostname { get; set; } = "";

        /// <summary>The proxy's port; 0 means 8080.</summary>
        public int HttpProxyPort { get; set; }

        /// <summary>The proxy user; no credentials are sent when empty.</summary>
        public string HttpProxyUsername { get; set; } = "";

        /// <summary>The proxy user's password.</summary>
        public string HttpProxyPassword { get; set; } = "";

        /// <summary>Whether the last method succeeded.</summary>
        public bool LastMethodSuccess { get; private set; } = true;

        /// <summary>Why the last method failed; empty after a success.</summary>
        public string LastErrorText { get; private set; } = "";

        /// <summary>The host of the current connection; empty when not connected.</summary>
        public string ConnectedToHost => _client != null && _client.IsConnected ? _host : "";

        /// <summary>The UIDNEXT of the selected mailbox (the UID its next message will get); 0 when none is selected.</summary>
        public uint UidNext => _folder != null && _folder.UidNext.HasValue ? _folder.UidNext.Value.Id : 0;

        /// <summary>Always refuses: this stand-in cannot be unlocked. Its other members work without it.</summary>
        public bool UnlockComponent(string unlockCode)
        {
            LastMethodSuccess = false;
            LastErrorText = UnlockRefusal;
            return false;
        }

        /// <summary>
        /// Connects to <paramref name="host"/> on <see cref="Port"/>: implicit TLS when Ssl, else plain
        /// text upgraded by STARTTLS when StartTls, else plain text. Any server certificate is accepted.
        /// A connection already open is closed first.
        /// </summary>
        public bool Connect(string host)
        {
            return Run("Connect", () =>
            {
                CloseClient();
                var client = new ImapClient
                {
                    // Like Chilkat by default, do not insist on a verified server certificate.
                    ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true,
                    CheckCertificateRevocation = false,
                    Timeout = Milliseconds(ConnectTimeout)
                };
                if (!string.IsNullOrEmpty(HttpProxyHostname))
                {
                    NetworkCredential credential = string.IsNullOrEmpty(HttpProxyUsername)
                        ? null
                        : new NetworkCredential(HttpProxyUsername, HttpProxyPassword ?? "", HttpProxyDomain ?? "");
                    int proxyPort = HttpProxyPort > 0 ? HttpProxyPort : 8080;
                    client.ProxyClient = credential == null
                        ? new HttpProxyClient(HttpProxyHostname, proxyPort)
                        : new HttpProxyClient(HttpProxyHostname, proxyPort, credential);
                }
                _client = client;
                _host = host;
                client.Connect(host, Port, SocketOptions());
                client.Timeout = Milliseconds(ReadTimeout);
                return true;
            });
        }

        /// <summary>
        /// Logs in. With AuthMethod "XOAUTH2" <paramref name="passwordOrToken"/> is an OAuth 2 access
        /// token (SASL XOAUTH2); otherwise it is the password.
        /// </summary>
        public bool Login(string login, string passwordOrToken)
        {
            return Run("Login", () =>
            {
                ImapClient client = ConnectedClient();
                if (string.Equals(AuthMethod, "XOAUTH2", StringComparison.OrdinalIgnoreCase))
                    client.Authenticate(new SaslMechanismOAuth2(login, passwordOrToken));
                else
                {
                    // One attempt, by IMAP's LOGIN command: left to itself MailKit tries every SASL
                    // mechanism the server offers and then LOGIN, so a wrong password would count as
                    // several failed logins on the server.
                    client.AuthenticationMechanisms.Clear();
                    client.Authenticate(login, passwordOrToken);
                }
                return true;
            });
        }

        /// <summary>Opens a mailbox read-write ("Inbox", in any case, is the INBOX).</summary>
        public bool SelectMailbox(string mailbox)
        {
            return Run("SelectMailbox", () =>
            {
                ImapClient client = ConnectedClient();
                if (!client.IsAuthenticated)
                    throw new InvalidOperationException("not logged in.");
                IMailFolder folder = string.Equals(mailbox, "Inbox", StringComparison.OrdinalIgnoreCase)
                    ? client.Inbox
                    : client.GetFolder(mailbox);
                _folder = null;
                folder.Open(FolderAccess.ReadWrite);
                _folder = folder;
                return true;
            });
        }

        private static readonly Regex UidCriteria = new Regex(@"^\s*UID\s+(\d+|\*)(?:\s*:\s*(\d+|\*))?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex SinceCriteria = new Regex(@"^\s*SINCE\s+""?(\d{1,2}-[A-Za-z]{3}-\d{4})""?\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Searches the selected mailbox. Criteria understood here: <c>UID n</c>, <c>UID n:m</c> and
        /// <c>UID n:*</c> (IMAP's rule holds: <c>n:*</c> always takes in the highest UID, even one below
        /// n), and <c>SINCE "dd-MMM-yyyy"</c> (received on or after that day, by the server's
        /// clock). Other criteria, and UID 0, are handed to the server as they are, as Chilkat does. Returns
        /// UIDs when <paramref name="bUid"/> is true, else sequence numbers (the callers only use true).
        /// </summary>
        public MessageSet Search(string criteria, bool bUid)
        {
            return Run("Search", () =>
            {
                IMailFolder folder = SelectedFolder();
                IList<UniqueId> uids;
                SearchQuery query = ParseCriteria(criteria);
                if (query != null)
                    uids = folder.Search(query);
                else if (folder is ImapFolder imapFolder)
                    uids = imapFolder.Search(criteria).UniqueIds;
                else
                    throw new NotSupportedException("search criteria not understood: " + criteria);

                if (bUid || uids.Count == 0)
                    return new MessageSet(uids.Select(u => u.Id));
                // Sequence numbers: ask the server for each UID's place in the mailbox.
                IList<IMessageSummary> summaries = folder.Fetch(uids, new FetchRequest(MessageSummaryItems.UniqueId));
                return new MessageSet(summaries.Select(s => (uint)(s.Index + 1)).OrderBy(n => n));
            });
        }

        /// <summary>
        /// Fetches the whole message with UID (or sequence number) <paramref name="id"/>. Unless
        /// PeekMode is on, the message is then marked \Seen, as a non-peek fetch does.
        /// </summary>
        public Email FetchSingle(uint id, bool bUid)
        {
            return Run("FetchSingle", () =>
            {
                IMailFolder folder = SelectedFolder();
                MimeMessage message;
                var seen = new StoreFlagsRequest(StoreAction.Add, MessageFlags.Seen) { Silent = true };
                if (bUid)
                {
                    message = folder.GetMessage(new UniqueId(id));
                    if (!PeekMode)
                        folder.Store(new UniqueId(id), seen);
                }
                else
                {
                    message = folder.GetMessage(SequenceIndex(id));
                    if (!PeekMode)
                        folder.Store(SequenceIndex(id), seen);
                }
                return new Email(message, null) { ImapUid = bUid ? id : 0 };
            });
        }

        /// <summary>
        /// Fetches only the headers (and the server's received date) of the message with UID (or
        /// sequence number) <paramref name="id"/>. It leaves the message unread.
        /// </summary>
        public Email FetchSingleHeader(uint id, bool bUid)
        {
            return Run("FetchSingleHeader", () =>
            {
                IMailFolder folder = SelectedFolder();
                var request = new FetchRequest(MessageSummaryItems.Headers | MessageSummaryItems.InternalDate | MessageSummaryItems.UniqueId);
                IList<IMessageSummary> summaries = bUid
                    ? folder.Fetch(new[] { new UniqueId(id) }, request)
                    : folder.Fetch(new[] { SequenceIndex(id) }, request);
                IMessageSummary summary = summaries.FirstOrDefault();
                if (summary == null || summary.Headers == null)
                    throw new InvalidOperationException("no message with " + (bUid ? "UID " : "sequence number ") + id + ".");

                // Parse the header block alone (WriteTo ends it with the blank line), so the Email is
                // what the server sent and nothing more: it has an empty body.
                using (var stream = new MemoryStream())
                {
                    summary.Headers.WriteTo(stream);
                    stream.Position = 0;
                    return new Email(MimeMessage.Load(stream), summary.InternalDate);
                }
            });
        }

        /// <summary>Logs out and closes the connection; true when there was none.</summary>
        public bool Disconnect()
        {
            return Run("Disconnect", () =>
            {
                ImapClient client = _client;
                _client = null;
                _folder = null;
                if (client != null)
                {
                    try
                    {
                        if (client.IsConnected)
                            client.Disconnect(true);
                    }
                    finally
                    {
                        client.Dispose();
                    }
                }
                return true;
            });
        }

        // ---- helpers ----

        private T Run<T>(string method, Func<T> body)
        {
            try
            {
                T result = body();
                LastMethodSuccess = true;
                LastErrorText = "";
                return result;
            }
            catch (Exception ex)
            {
                LastMethodSuccess = false;
                LastErrorText = method + ": " + ex.GetType().Name + ": " + ex.Message;
                return default(T);
            }
        }

        private SecureSocketOptions SocketOptions()
        {
            if (Ssl)
                return SecureSocketOptions.SslOnConnect;
            return StartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None;
        }

        /// <summary>Parses the criteria forms the callers build; null for any other form.</summary>
        private static SearchQuery ParseCriteria(string criteria)
        {
            if (criteria == null)
                throw new ArgumentNullException(nameof(criteria));

            Match uid = UidCriteria.Match(criteria);
            if (uid.Success)
            {
                string first = uid.Groups[1].Value;
                string last = uid.Groups[2].Success ? uid.Groups[2].Value : first;
                if (first == "0" || last == "0")
                    return null; // MailKit has no UID 0; the server answers for it.
                UniqueId start = first == "*" ? UniqueId.MaxValue : new UniqueId(uint.Parse(first, CultureInfo.InvariantCulture));
                UniqueId end = last == "*" ? UniqueId.MaxValue : new UniqueId(uint.Parse(last, CultureInfo.InvariantCulture));
                return SearchQuery.Uids(new UniqueIdRange(start, end));
            }

            Match since = SinceCriteria.Match(criteria);
            if (since.Success)
            {
                DateTime day = DateTime.ParseExact(since.Groups[1].Value, new[] { "d-MMM-yyyy", "dd-MMM-yyyy" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None);
                // IMAP SINCE: received (internal date) on or after that day.
                return SearchQuery.DeliveredAfter(day);
            }

            return null;
        }

        private ImapClient ConnectedClient()
        {
            if (_client == null || !_client.IsConnected)
                throw new InvalidOperationException("not connected.");
            return _client;
        }

        private IMailFolder SelectedFolder()
        {
            ConnectedClient();
            if (_folder == null || !_folder.IsOpen)
                throw new InvalidOperationException("no mailbox is selected.");
            return _folder;
        }

        private static int SequenceIndex(uint sequenceNumber)
        {
            if (sequenceNumber == 0)
                throw new ArgumentOutOfRangeException(nameof(sequenceNumber), "sequence numbers start at 1.");
            return (int)(sequenceNumber - 1);
        }

        private static int Milliseconds(int seconds)
        {
            return seconds > 0 ? seconds * 1000 : System.Threading.Timeout.Infinite;
        }

        private void CloseClient()
        {
            ImapClient client = _client;
            _client = null;
            _folder = null;
            if (client == null)
                return;
            try
            {
                if (client.IsConnected)
                    client.Disconnect(true);
            }
            catch (Exception)
            {
                // A connection that is already broken is simply dropped.
            }
            client.Dispose();
        }
    }
}
