// Stands in for the Chilkat mail library's MailMan (hands on to MailKit); here it has no POP3 server to reach.
namespace Chilkat
{
    /// <summary>
    /// The POP3/SMTP mail manager. Nothing in this code base gives it a host or credentials, so it
    /// has no server to fetch from.
    /// </summary>
    public class MailMan
    {
        /// <summary>Why the last method failed; empty after a success.</summary>
        public string LastErrorText { get; private set; } = "";

        /// <summary>Whether the last method succeeded.</summary>
        public bool LastMethodSuccess { get; private set; } = true;

        /// <summary>Always refuses: this stand-in cannot be unlocked. Its other members work without it.</summary>
        public bool UnlockComponent(string unlockCode)
        {
            LastMethodSuccess = false;
            LastErrorText = Imap.UnlockRefusal;
            return false;
        }

        /// <summary>Always null: no POP3 server (host, user, password) is set on this MailMan.</summary>
        public Email FetchEmail(string uidl)
        {
            LastMethodSuccess = false;
            LastErrorText = "FetchEmail: no POP3 server is set on this MailMan (no host, user or password), so message \"" + uidl + "\" cannot be fetched.";
            return null;
        }
    }
}
