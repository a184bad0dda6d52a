/*
 * Tests the incoming-mail monitor against a MailCensus fixture, which supplies a local IMAP inbox
 * and a Helpdesk project store. Each test adds mail-integration rows and delivers messages to the
 * inbox. It then runs IncomingMailMonitor.Start or QueryEmails and reads the Helpdesk tables back.
 * Records turns the tblDts rows into "title|sender|description" strings in nID order, so one
 * assert can compare a whole result set. Every test wraps the fixture in a using block, so the
 * IMAP server is stopped and the temp folder is deleted even when an assert fails.
 */
using System;
using System.Data;
using System.Linq;
using MailKit;
using MailKit.Search;
using MqCenCore;
using MqRulesNET;
using Xunit;

namespace MqMailCheck.Tests
{
    public class IncomingMailMonitorTests
    {
        [Fact]
        public void EachNewMailBecomesOneRecordOnce()
        {
            using (var oCensus = new MailCensus())
            {
                // The integration is enabled and stores the mailbox's real password, so the
                // monitor can log in and read both deliveries.
                oCensus.AddIntegration(1, "helpdesk@localhost", MailCensus.PASSWORD, true);
                oCensus.Deliver("Printer jammed");
                oCensus.Deliver("Screen flickers");

                new IncomingMailMonitor().Start();
                Assert.Equal(new[] { "Printer jammed|Ann Sender <ann@example.org>|Body of Printer jammed", "Screen flickers|Ann Sender <ann@example.org>|Body of Screen flickers" }, Records(oCensus));
                // The stored last-processed UID becomes 2 after two messages; the next run uses it
                // to skip what is already done.
                Assert.Equal(2, Convert.ToInt32(oCensus.Helpdesk.ExecuteScalar("SELECT [nLastProcessedEmailUID] FROM [tblMailIntegrations]")));

                oCensus.Deliver("Mouse lost");
                // A fresh monitor instance only has the stored UID to go on, so this run must pick
                // up only the third message.
                new IncomingMailMonitor().Start();
                // Three records rather than five show that the first two messages were not
                // imported again.
                Assert.Equal(3, Records(oCensus).Length);
                Assert.Equal("Mouse lost|Ann Sender <ann@example.org>|Body of Mouse lost", Records(oCensus).Last());
                // Every message gets one history row with status 'Processed', so three deliveries
                // give three.
                Assert.Equal(3, Convert.ToInt32(oCensus.Helpdesk.ExecuteScalar("SELECT COUNT(*) FROM [tblMailHistory] WHERE [tStatus] = 'Processed'")));
            }
        }

        [Fact]
        public void MailReceivedBeforeTheIntegrationTimestampIsNotProcessed()
        {
            using (var oCensus = new MailCensus())
            {
                oCensus.AddIntegration(1, "helpdesk@localhost", MailCensus.PASSWORD, true);
                oCensus.Deliver("Printer jammed");
                // Moves the integration timestamp one hour past now, written in the sortable "s"
                // format, so the message delivered before it counts as older and is skipped.
                oCensus.Helpdesk.ExecuteQuery("UPDATE [tblMailIntegrations] SET [dTimeStamp] = ?", DateTime.UtcNow.AddHours(1).ToString("s"));

                new IncomingMailMonitor().Start();
                Assert.Empty(Records(oCensus));
            }
        }

        [Fact]
        public void DisabledIntegrationOrWrongPasswordProcessesNothing()
        {
            using (var oCensus = new MailCensus())
            {
                // One integration is disabled and the other cannot log in; the test checks that
                // neither one produces records.
                oCensus.AddIntegration(1, "off@localhost", MailCensus.PASSWORD, false);
                oCensus.AddIntegration(2, "wrong@localhost", "not-the-password", true);
                oCensus.Deliver("Printer jammed");

                new IncomingMailMonitor().Start();
                Assert.Empty(Records(oCensus));
                // A sum of 0 means neither integration advanced its last-processed UID.
                Assert.Equal(0, Convert.ToInt32(oCensus.Helpdesk.ExecuteScalar("SELECT SUM([nLastProcessedEmailUID]) FROM [tblMailIntegrations]")));
            }
        }

        [Fact]
        public void QueryEmailsFetchesTheRangeAsked()
        {
            using (var oCensus = new MailCensus())
            {
                oCensus.AddIntegration(1, "helpdesk@localhost", MailCensus.PASSWORD, true);
                oCensus.Deliver("One");
                oCensus.Deliver("Two");
                oCensus.Deliver("Three");

                var oSession = new MqCensusSessionCore();
                // Reads the service logon-info file that MailCensus wrote as CenService.xml, which
                // names the fixture's census session file.
                var oLogon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                Assert.True(oSession.OpenTrustedSession(oLogon.User, oLogon.CenSessionFile, "<TRUSTED_SESSION_PASSWORD>"));
                // Project 2 is Helpdesk; the range bounds are passed as the strings "2" and "3".
                new IncomingMailMonitor().QueryEmails(oSession.OpenProject(2), new MailIntegrationParameters { OnlyProcessMailbox = "helpdesk@localhost" }, "2", "3");
                oSession.CloseSession();

                using (var oClient = oCensus.Imap())
                {
                    // The folder is opened read-only so that this check itself sets no flags.
                    oClient.Inbox.Open(FolderAccess.ReadOnly);
                    // Only messages 2 and 3 are flagged Seen, which shows QueryEmails fetched
                    // exactly the range it was asked for.
                    Assert.Equal(new uint[] { 2, 3 }, oClient.Inbox.Search(SearchQuery.Seen).Select(u => u.Id));
                }
                // Fetching alone creates no records.
                Assert.Empty(Records(oCensus));
            }
        }

        private static string[] Records(MailCensus oCensus)
        {
            // Trim only removes whitespace at the ends of the joined string, not around the
            // separators.
            return oCensus.Helpdesk.ExecuteQuery("SELECT [tTitle], [tSender], [tDescription] FROM [tblDts] ORDER BY [nID]").Tables[0].Rows.Cast<DataRow>()
                .Select(r => string.Join("|", r.ItemArray).Trim()).ToArray();
        }
    }
}
