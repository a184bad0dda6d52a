/*
 * Builds a throwaway environment for the mail tests in a fresh temp folder. The constructor starts
 * an IMAP server through a bash script on a free port and creates a census with
 * CensusFolder.Create. It then edits that census's licenses store to add project 2, "Helpdesk",
 * and writes CenService.xml next to the test binaries so the service logon lookup finds the
 * census. Folder and ImapsPort are field initializers, so both are set before the constructor body
 * calls Script, which needs them. Tests prepare data with AddIntegration and Deliver, inspect it
 * through Helpdesk and Imap, and call Dispose to stop the server and remove the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CensusExample;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using MqDBTools404;
using VNDBUtils;

namespace MqMailCheck.Tests
{
    /// <summary>
    /// A local IMAP server (MqMailCheck/imap) with the mailbox mailtest/secret, and a census whose project
    /// "Helpdesk" has the hires feature, beside a configuration-items project; the service logon-info file names it.
    /// </summary>
    public sealed class MailCensus : IDisposable
    {
        public const string MAILBOX = "mailtest";
        public const string PASSWORD = "secret";
        /// <summary>
        /// Gives every instance its own folder, named from the first 12 hex digits of a new GUID.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "mqmail-" + Guid.NewGuid().ToString("N").Substring(0, 12));
        /// <summary>
        /// Chosen once per fixture; the server, every Imap client and every integration row use
        /// this port.
        /// </summary>
        public readonly int ImapsPort = FreePort();
        private readonly string m_sImapDir;

        public MailCensus()
        {
            m_sImapDir = Path.Combine(Folder, "imap");
            // Passes the server directory and a "mailbox:password" pair as the script's arguments.
            Script("start-imap.sh", m_sImapDir + " " + MAILBOX + ":" + PASSWORD);
            string sSessionFile = CensusFolder.Create(Folder, "service", "unused", "Configuration Items");
            var oLicenses = Store(cenDataStoreType.cenLicenses, "Licenses.db");
            // Has no WHERE clause, so every project row that already exists gets template 4 before
            // Helpdesk is added with template 1.
            oLicenses.ExecuteQuery("UPDATE [tblProjects] SET [nTemplateID] = 4");
            oLicenses.ExecuteQuery("INSERT INTO [tblProjects] ([nID], [tName], [nTemplateID], [nBaseProjectID]) VALUES (2, 'Helpdesk', 1, -1)");
            oLicenses.ExecuteQuery("INSERT INTO [tblProjectFeatures] ([nProjectID], [tFeature]) VALUES (2, 'hires')");
            // Overwrites any earlier CenService.xml in the binaries folder. The user and
            // session-file attributes are hex-encoded by Hex, and the password attribute is empty.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CenService.xml"),
                "<xml xmlns:rs='urn:schemas-microsoft-com:rowset' xmlns:z='#RowsetSchema'><rs:data><z:row tUser='" + Hex("service") + "' tPsw='' tSessionInfo='" + Hex(sSessionFile) + "'/></rs:data></xml>");
        }

        /// <summary>The Helpdesk project's data store.</summary>
        public VNDataStore Helpdesk
        {
            // Every read wraps Project_2.db in a new VNDataStore.
            get { return Store(cenDataStoreType.cenDat, "Project_2.db"); }
        }

        public void AddIntegration(int iID, string sAddress, string sPassword, bool bEnabled)
        {
            // Stores the password as Base64 of its UTF-8 bytes and uses the address as both name
            // and e-mail. The host is loopback on the fixture's IMAPS port, and bEnabled is stored
            // as 1 or 0. The fixed timestamp lies before any delivery, so delivered mail counts as
            // newer unless a test moves the timestamp.
            Helpdesk.ExecuteQuery("INSERT INTO [tblMailIntegrations] ([nID], [tName], [tEMailAddress], [tMailbox], [tPassword], [tHostname], [nPort], [bEnabled], [dTimeStamp]) VALUES (?, ?, ?, ?, ?, '127.0.0.1', ?, ?, '2000-01-01T00:00:00')",
                iID, sAddress, sAddress, MAILBOX, Convert.ToBase64String(Encoding.UTF8.GetBytes(sPassword)), ImapsPort, bEnabled ? 1 : 0);
        }

        /// <summary>Delivers a message to the mailbox's inbox.</summary>
        public void Deliver(string sSubject)
        {
            // Places the message by IMAP APPEND, so it lands straight in the inbox without any
            // mail transport.
            using (ImapClient oClient = Imap())
            {
                var oMessage = new MimeMessage();
                oMessage.From.Add(new MailboxAddress("Ann Sender", "ann@example.org"));
                oMessage.To.Add(new MailboxAddress("Helpdesk", "mailtest@localhost"));
                oMessage.Subject = sSubject;
                // The "Body of " prefix and the fixed sender are the values the monitor tests
                // expect in tDescription and tSender.
                oMessage.Body = new TextPart("plain") { Text = "Body of " + sSubject };
                oClient.Inbox.Append(oMessage);
            }
        }

        public ImapClient Imap()
        {
            var oClient = new ImapClient { ServerCertificateValidationCallback = (s, c, h, e) => true };
            // SslOnConnect starts TLS on the first byte, as the IMAPS port requires.
            oClient.Connect("127.0.0.1", ImapsPort, SecureSocketOptions.SslOnConnect);
            oClient.Authenticate(MAILBOX, PASSWORD);
            // The caller owns the returned client, which is connected and logged in, and must
            // dispose it.
            return oClient;
        }

        public void Dispose()
        {
            // Stops the server first because its directory sits inside Folder, which is deleted
            // next.
            Script("stop-imap.sh", m_sImapDir);
            Directory.Delete(Folder, true);
        }

        private VNDataStore Store(cenDataStoreType eType, string sFile)
        {
            return new VNDataStore(new CMqDataStore(eType, Path.Combine(Folder, sFile)));
        }

        private void Script(string sScript, string sArgs)
        {
            // Goes four levels up from the binaries folder to the scripts under MqMailCheck/imap.
            string sPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../MqMailCheck/imap", sScript));
            // The server keeps the output it was started with open, so that output goes to a file, not to a pipe read here.
            string sLog = Path.Combine(Folder, sScript + ".log");
            // Script runs before anything else in the constructor, so it must create Folder itself
            // for the log file.
            Directory.CreateDirectory(Folder);
            var oStart = new ProcessStartInfo("bash", "-c \"'" + sPath + "' " + sArgs + " > '" + sLog + "' 2>&1\"") { UseShellExecute = false };
            // The server listens for IMAPS on the fixture's port; IMAP_PORT gets a fresh free port
            // on every call and no client here uses it.
            oStart.EnvironmentVariables["IMAPS_PORT"] = ImapsPort.ToString();
            oStart.EnvironmentVariables["IMAP_PORT"] = FreePort().ToString();
            using (Process oProcess = Process.Start(oStart))
            {
                oProcess.WaitForExit();
                // A nonzero exit throws an exception that includes the log, so a failed start or
                // stop shows the script's own output.
                if (oProcess.ExitCode != 0)
                {
                    throw new InvalidOperationException(sScript + " failed: " + File.ReadAllText(sLog));
                }
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port; the port is read and then
        /// released for the server to take.
        /// </summary>
        private static int FreePort()
        {
            var oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            int iPort = ((IPEndPoint)oListener.LocalEndpoint).Port;
            oListener.Stop();
            return iPort;
        }

        private static string Hex(string s)
        {
            // Writes each UTF-8 byte as two uppercase hex digits; for example, "service" becomes
            // "73657276696365".
            return string.Concat(Encoding.UTF8.GetBytes(s).Select(b => b.ToString("X2")));
        }
    }
}
