using System.Collections.Generic;
using System.Linq;
using MqCenCore;
using MqDBTools404;
using MqRulesNET;
using MqUtilsNET;
using VNMSOffice;

namespace MqMailCheck
{
    /// <summary>
    /// Turns the new mail of one mailbox into records of its project: one record for each e-mail (its subject,
    /// sender, date and body), in the order the mailbox received them.
    /// </summary>
    public class MailboxProcessor
    {
        private readonly MqMailIntegration _integration;
        private readonly VNProject _project;
        private readonly MailIntegrationParameters _integrParams;

        public MailboxProcessor(MqMailIntegration integration, VNProject project, MailIntegrationParameters integrParams)
        {
            _integration = integration;
            _project = project;
            _integrParams = integrParams;
        }

        public void ProcessIncoming()
        {
            new IMAPClient(_integration, _integrParams).ProcessIncomingEmails(this);
        }

        public List<string> QueryEmails(string fromUID, string toUID)
        {
            return new IMAPClient(_integration, _integrParams).QueryEmails(fromUID, toUID);
        }

        /// <summary>
        /// Makes a record of each e-mail, keeps it in the mailbox's history when asked, and moves the mailbox's last
        /// processed UID on, so the next pass fetches only newer mail.
        /// </summary>
        public void ProcessEmails(List<MqEMail> emails, bool enableTimestampLogic, bool keepHistoryOfEachEmailProcessed)
        {
            foreach (MqEMail email in emails.OrderBy(e => e.UID))
            {
                _project.ExecuteQuery("INSERT INTO [tblDts] ([nID], [tTitle], [tSender], [dReceived], [tDescription]) VALUES ((SELECT IFNULL(MAX([nID]), 0) + 1 FROM [tblDts]), ?, ?, ?, ?)",
                    cenDataStoreType.cenDat, email.Subject, email.From, email.ReceivedDate.ToString("s"), email.Body);
                int recordID = MqCenUtils.IfNullL(_project.ExecuteQuery("SELECT MAX([nID]) FROM [tblDts]").Tables[0].Rows[0][0]);
                MqEventLog.LogInformation("MailboxProcessor.ProcessEmails, mail " + email.UID + " of " + _integration.Mailbox + " is record " + recordID);
                if (keepHistoryOfEachEmailProcessed)
                {
                    _integration.MarkEmailAsProcessed(email.UID.ToString(), recordID);
                }
                _integration.SetLastProcessedEmailUID((int)email.UID);
            }
        }
    }
}
