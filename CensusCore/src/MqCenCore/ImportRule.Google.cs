using System;
using MqDBTools404;
using MqUtilsNET;

namespace MqCenCore
{
    public partial class ImportRule
    {
        /// <summary>The top-level places the rule reads from (Google: its OUs), as a multi-choice value.</summary>
        public string Source_Filter_1 { get { return S(ConfigurationItem.DtsFields.Source_Filter_1); } }
        /// <summary>An extra query the rule sends to its source.</summary>
        public string Source_Filter_2 { get { return S(ConfigurationItem.DtsFields.Source_Filter_2); } }
        /// <summary>How many items a run handles at most; 0 for no limit.</summary>
        public int MaxToProcess { get { return DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.MaxToProcess); } }

        /// <summary>Where an incremental run starts: when the last run ended (DateTime.MinValue when it never ran, for a full run).</summary>
        public DateTime GetTimestampToImportFrom(VNProject oProject, ImportProcessParameters oParameters)
        {
            return GetLastCompletedImportTS(oProject, true);
        }

        /// <summary>How many of the project's assets the rule imported since the time.</summary>
        public int CountImportedSince_Assets(VNProject oProject, DateTime dSince)
        {
            return MqCenUtils.IfNullL(oProject.ExecuteQuery("SELECT COUNT(*) FROM [tblDts] WHERE [IntegrationSource] = ? AND [Last_Imported_Date] >= ?", cenDataStoreType.cenDat,
                ID, dSince.ToString("yyyy-MM-dd HH:mm:ss")).Tables[0].Rows[0][0]);
        }

        /// <summary>Saves the log of an import as the rule's log 1.</summary>
        public void CommitLog(DtoEventLogRecord.EventLogMessageType eType, string sHeader, bool bSave)
        {
            CommitLog(1, sHeader, bSave);
        }
    }

    /// <summary>A record of the product's event log.</summary>
    public class DtoEventLogRecord
    {
        public enum EventLogMessageType
        {
            Import
        }
    }
}
