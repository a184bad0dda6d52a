/*
 * Drives the password-reset path of User end to end against a throwaway census. ResetCensus seeds
 * the licenses store with the project, the mail settings and a reset template, and gives admin a
 * second e-mail address. It also writes a CenService.xml that points at the census session file.
 * The first test receives the reset mail on a loopback port, pulls the id and token out of the
 * link and validates them. The second writes tokens straight into tblUser to check the hour limit.
 * ResetCensus must be disposed, because it leaves a file in a shared system folder and an open
 * listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MqDBTools404;
using VNDBUtils;
using Xunit;

namespace CensusCore.Tests
{
    public class PasswordResetTests
    {
        [Fact]
        public async Task ResetMailCarriesATokenThatValidates()
        {
            using (var oReset = new ResetCensus("24"))
            {
                CensusSessionCore oSession = oReset.Census.Open();
                oSession.OpenProject("Users&Contacts");
                // The receiver runs on another thread and is started first, because
                // SendResetPassword holds this thread while it talks SMTP, and the listener
                // answers only one session.
                Task<string> tMail = Task.Run(() => oReset.ReceiveMail());
                string sErr = "";
                // The address is admin's second e-mail, set in ResetCensus; the RCPT TO check
                // below shows it is the one written to.
                Assert.True(new User().SendResetPassword(oSession.CenSessionApp, "admin", "admin.home@example.org", ref sErr));

                string sMail = await tMail;
                Assert.Contains("MAIL FROM:<census@localhost>", sMail);
                Assert.Contains("RCPT TO:<admin.home@example.org>", sMail);
                Assert.Contains("Subject: Password reset for admin", sMail);
                // The link comes from the template's %EncryptedID% and %Password_Reset_Token%; \S+
                // lets the id keep Base64 signs such as '=', while \w+ stops the token at the
                // first non-word character.
                Match oLink = Regex.Match(sMail, @"\?id=(\S+)&token=(\w+)");
                var oRequest = new ASP.AspRequest(queryString: new Dictionary<string, string> { { "id", oLink.Groups[1].Value }, { "token", oLink.Groups[2].Value } });
                // An empty string is ValidatePwdToken's success answer; each refusal below is a
                // message instead.
                Assert.Equal("", new User().ValidatePwdToken(oRequest, oLink.Groups[1].Value, oLink.Groups[2].Value));
            }
        }

        [Fact]
        public void UnknownAddressWrongTokenAndTokensOutsideTheHourLimitAreRefused()
        {
            // An hour limit of 2: with tokens stamped to the hour, a stamp from one hour back
            // passes and one from two hours back does not.
            using (var oReset = new ResetCensus("2"))
            {
                CensusSessionCore oSession = oReset.Census.Open();
                oSession.OpenProject("Users&Contacts");
                string sErr = "";
                // This address is neither of admin's, so no mail goes out and sErr is set.
                Assert.False(new User().SendResetPassword(oSession.CenSessionApp, "admin", "someone@example.org", ref sErr));
                Assert.StartsWith("No match was found", sErr);

                const string EXPIRED = "You requested to reset your password too long ago";
                DateTime dNow = DateTime.Now;
                Assert.Equal("", oReset.ValidateTokenMadeAt(dNow.AddHours(-1)));
                Assert.StartsWith(EXPIRED, oReset.ValidateTokenMadeAt(dNow.AddHours(-2)));
                // The same hour on a 12-hour clock, 12 hours away on the same day.
                Assert.StartsWith(EXPIRED, oReset.ValidateTokenMadeAt(dNow.AddHours(dNow.Hour >= 12 ? -12 : 12)));
                // A token that differs from the stored one gets the generic message, not the
                // expiry one.
                Assert.Equal("Unable to reset the password. Please contact your administrator.", new User().ValidatePwdToken(new ASP.AspRequest(), oReset.EncryptedID, "0123"));
            }
        }

        /// <summary>
        /// The census of a test with project "Users&amp;Contacts", the mail settings, the "Reset Password" template,
        /// a local SMTP receiver, and CenService.xml (naming user admin) where User.ValidatePwdToken looks for it.
        /// </summary>
        private sealed class ResetCensus : IDisposable
        {
            public readonly Census Census = new Census();
            /// <summary>
            /// Base64 of admin's user ID 1, the form the id parameter takes.
            /// </summary>
            public readonly string EncryptedID = Convert.ToBase64String(Encoding.UTF8.GetBytes("1"));
            /// <summary>
            /// Port 0 lets the system pick a free port; the constructor starts the listener before
            /// reading LocalEndpoint, since the real port is known only after Start.
            /// </summary>
            private readonly TcpListener m_oSmtp = new TcpListener(IPAddress.Loopback, 0);
            private readonly VNDataStore m_oUsers;
            private readonly string m_sServiceFile;

            public ResetCensus(string sHourLimit)
            {
                m_oSmtp.Start();
                var oLicenses = new VNDataStore(new CMqDataStore(cenDataStoreType.cenLicenses, Path.Combine(Census.Folder, "Licenses.db")));
                oLicenses.ExecuteQuery("INSERT INTO [tblProjects] ([nID], [tName], [nTemplateID], [nBaseProjectID]) VALUES (2, 'Users&Contacts', 8, -1)");
                // Besides the hour limit, the settings hold the sender address, the SMTP host and
                // the listener's port as text; the MAIL FROM assertion relies on the sender.
                oLicenses.ExecuteQuery("INSERT INTO [tblSettings] ([nID], [tValue]) VALUES (1, 'census@localhost'), (2, ?), (3, '127.0.0.1'), (4, ?)", sHourLimit, ((IPEndPoint)m_oSmtp.LocalEndpoint).Port.ToString());
                // Subject and link placeholders are filled per user; the first test reads the id
                // and token back out of the link.
                oLicenses.ExecuteQuery("INSERT INTO [tblMailTemplates] ([nID], [tName], [tSubject], [tBody]) VALUES (1, 'Reset Password', 'Password reset for %tUserName%', 'https://census.local/reset.asp?id=%EncryptedID%&token=%Password_Reset_Token%')");
                m_oUsers = new VNDataStore(new CMqDataStore(cenDataStoreType.cenUsers, Path.Combine(Census.Folder, "Users.db")));
                // Admin's second address, the one the reset mail is requested for.
                m_oUsers.ExecuteQuery("UPDATE [tblUser] SET [E_mail_2] = 'admin.home@example.org' WHERE [nID] = 1");

                // The folder as User.GetCensusSessionInfo builds it. On Mono both common folders are "" (no environment
                // variable sets them), and MONO_IOMAP=all, which the test run sets, makes the path /MetaQuest/Service.
                string sDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86);
                if (sDir == "")
                    sDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                sDir += @"\MetaQuest\Service";
                Directory.CreateDirectory(sDir);
                m_sServiceFile = Path.Combine(sDir, "CenService.xml");
                // The user name and session file path are written as hex, and the password as
                // Base64 of "secret", admin's password in the test census.
                File.WriteAllText(m_sServiceFile, "<xml xmlns:rs='urn:schemas-microsoft-com:rowset' xmlns:z='#RowsetSchema'><rs:data><z:row tUser='" + Hex("admin")
                    + "' tPsw='" + Convert.ToBase64String(Encoding.UTF8.GetBytes("secret")) + "' tSessionInfo='" + Hex(Census.SessionFile) + "'/></rs:data></xml>");
            }

            /// <summary>Answers one SMTP session and gives its transcript.</summary>
            public string ReceiveMail()
            {
                var sbTranscript = new StringBuilder();
                // Every line is recorded, message body included. Outside DATA each command gets
                // 250, and DATA gets 354 and switches to body mode. In body mode nothing is
                // answered until a lone "." line. Verbs are upper-cased, so a lower-case quit also
                // ends the session.
                using (TcpClient oClient = m_oSmtp.AcceptTcpClient())
                using (var oReader = new StreamReader(oClient.GetStream(), Encoding.ASCII))
                using (var oWriter = new StreamWriter(oClient.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
                {
                    oWriter.WriteLine("220 localhost");
                    bool bData = false;
                    // The loop also ends when the client closes the connection without QUIT.
                    for (string sLine = oReader.ReadLine(); sLine != null; sLine = oReader.ReadLine())
                    {
                        sbTranscript.AppendLine(sLine);
                        string sVerb = sLine.Split(' ')[0].ToUpperInvariant();
                        if (bData && sLine == ".")
                        {
                            bData = false;
                            oWriter.WriteLine("250 OK");
                        }
                        else if (!bData && sVerb == "DATA")
                        {
                            bData = true;
                            oWriter.WriteLine("354 End with .");
                        }
                        else if (!bData && sVerb == "QUIT")
                        {
                            break;
                        }
                        else if (!bData)
                        {
                            oWriter.WriteLine("250 OK");
                        }
                    }
                    // QUIT leaves the loop without a reply, so its 221 is written here.
                    oWriter.WriteLine("221 Bye");
                }
                return sbTranscript.ToString();
            }

            /// <summary>Stores for admin a token whose time part was made at dMade, and validates it.</summary>
            public string ValidateTokenMadeAt(DateTime dMade)
            {
                // The time part is MD5(user ID + e-mail + yyyyMMddHH), after 32 random hex characters.
                byte[] abHash = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("1admin@localhost" + dMade.ToString("yyyyMMddHH")));
                // The random part is fixed at 32 '7's so the token is reproducible;
                // BitConverter.ToString gives upper-case hex pairs joined by dashes, which are
                // removed.
                string sToken = new string('7', 32) + BitConverter.ToString(abHash).Replace("-", "");
                // Written straight to tblUser, bypassing SendResetPassword and its mail.
                m_oUsers.ExecuteQuery("UPDATE [tblUser] SET [Password_Reset_Token] = ? WHERE [nID] = 1", sToken);
                return new User().ValidatePwdToken(new ASP.AspRequest(), EncryptedID, sToken);
            }

            public void Dispose()
            {
                // The service file lives outside the census folder, so it is deleted here. The
                // listener is stopped before the census is disposed.
                File.Delete(m_sServiceFile);
                m_oSmtp.Stop();
                Census.Dispose();
            }

            private static string Hex(string s)
            {
                // Upper-case hex of the UTF-8 bytes; for example, "admin" gives "61646D696E".
                return BitConverter.ToString(Encoding.UTF8.GetBytes(s)).Replace("-", "");
            }
        }
    }
}
