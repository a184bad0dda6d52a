using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MqCenCore;
using MqDBTools404;

namespace MqRulesNET
{
    /// <summary>One mailbox of a project (a row of tblMailIntegrations) and the mail its passes have seen.</summary>
    public class MqMailIntegration
    {
        private readonly DataRow m_oRow;

        public MqMailIntegration(VNProject oProject, DataRow oRow)
        {
            Project = oProject;
            m_oRow = oRow;
        }

        public VNProject Project { get; private set; }
        public int ID { get { return Convert.ToInt32(m_oRow["nID"]); } }
        public string Name { get { return Text("tName"); } }
        public string EMailAddress { get { return Text("tEMailAddress"); } }
        public string Mailbox { get { return Text("tMailbox"); } }
        public string Password { get { return MqCenUtilsNET.MqCenUtils.Decrypt(Text("tPassword")); } }
        public string Hostname { get { return Text("tHostname"); } }
        public int Port { get { return MqCenUtilsNET.MqCenUtils.IfNullL(m_oRow["nPort"]); } }
        public bool Enabled { get { return MqCenUtilsNET.MqCenUtils.IfNullL(m_oRow["bEnabled"]) != 0; } }
        public int ConfigurationItemID { get { return MqCenUtilsNET.MqCenUtils.IfNullL(m_oRow["nConfigurationItemID"]); } }
        public object LastProcessedEmailUID { get { return m_oRow["nLastProcessedEmailUID"]; } }

        /// <summary>When the mailbox's first pass starts reading: mail received from then on.</summary>
        public DateTime TimeStamp
        {
            get { return Text("dTimeStamp") == "" ? DateTime.MinValue : DateTime.Parse(Text("dTimeStamp"), CultureInfo.InvariantCulture); }
        }

        public void MarkRecentlySeenEmailAsFailed(string sUID)
        {
            AddHistory(sUID, "Failed", 0);
        }

        /// <summary>Keeps the mail in the history as made into the record.</summary>
        public void MarkEmailAsProcessed(string sUID, int iRecordID)
        {
            AddHistory(sUID, "Processed", iRecordID);
        }

        /// <summary>Moves the last processed UID on to iUID (never back), so the next pass fetches only newer mail.</summary>
        public void SetLastProcessedEmailUID(int iUID)
        {
            Project.ExecuteQuery("UPDATE [tblMailIntegrations] SET [nLastProcessedEmailUID] = ? WHERE [nID] = ? AND IFNULL([nLastProcessedEmailUID], 0) < ?", cenDataStoreType.cenDat, iUID, ID, iUID);
            m_oRow["nLastProcessedEmailUID"] = Math.Max(iUID, MqCenUtilsNET.MqCenUtils.IfNullL(m_oRow["nLastProcessedEmailUID"]));
        }

        private void AddHistory(string sUID, string sStatus, int iRecordID)
        {
            Project.ExecuteQuery("INSERT INTO [tblMailHistory] ([nID], [nIntegrationID], [nUID], [tStatus], [nRecordID], [dProcessed]) VALUES ((SELECT IFNULL(MAX([nID]), 0) + 1 FROM [tblMailHistory]), ?, ?, ?, ?, ?)",
                cenDataStoreType.cenDat, ID, int.Parse(sUID), sStatus, iRecordID, DateTime.Now.ToString("s"));
        }

        private string Text(string sColumn)
        {
            return MqCenUtilsNET.MqCenUtils.IfNull(m_oRow[sColumn]);
        }
    }

    /// <summary>The integrations of a project, by their ID.</summary>
    public class MqMailIntegrationCollection
    {
        private readonly Dictionary<int, MqMailIntegration> m_oItems;

        public MqMailIntegrationCollection(IEnumerable<MqMailIntegration> oItems)
        {
            m_oItems = oItems.ToDictionary(i => i.ID);
        }

        public Array Keys
        {
            get { return m_oItems.Keys.ToArray(); }
        }

        public object GetItem(int iKey)
        {
            return m_oItems[iKey];
        }
    }

    /// <summary>The options of a mail-check pass.</summary>
    public class MailIntegrationParameters
    {
        public MailIntegrationParameters()
        {
            BundleSize = 50;
            TimestampFirstEmailToProcess = DateTime.MinValue;
        }

        /// <summary>The most mail one pass makes into records for a mailbox; the rest waits for the next pass.</summary>
        public int BundleSize { get; set; }
        public bool UseTidyDLL { get; set; }
        public bool Debug { get; set; }
        /// <summary>When set, only the integration of this e-mail address is processed.</summary>
        public string OnlyProcessMailbox { get; set; }
        public DateTime TimestampFirstEmailToProcess { get; set; }
    }
}
