using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using MqDBTools404;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    public class MqCensus
    {
        /// <summary>The source library of an import rule; the value is the rule's SourceSystem.</summary>
        public enum SrcLibraryType
        {
            ExcelFile = 1
        }
    }

    /// <summary>
    /// An import rule: a record of the configuration-items project whose SourceSystem is set. It holds where the
    /// import reads from, its schedule, its column mapping (tblFieldMap_ImpRule), its counters and its log.
    /// </summary>
    public partial class ImportRule
    {
        public enum ImportNewItemsAndSyncEnum
        {
            ImportNewAndSync,
            ImportNew,
            Sync
        }

        /// <summary>A Google integration is a users rule; it also keeps the integration's credentials (Stored_Credentials).</summary>
        public enum ImportEntityType
        {
            Builtin,
            Users,
            User = Users,
            Stored_Credentials = Users,
            Mobile = 2
        }

        /// <summary>What a sync imported: the number of the rule's log and counters it writes (Devices: log 2).</summary>
        public enum SyncEntityType
        {
            Users = 1,
            Devices = 2
        }

        /// <summary>The value is the rule's SourceSystem.</summary>
        public enum SourceSystemType
        {
            ExcelFile = 1,
            MSGraph = 2,
            Google = 3,
            GSuite = 3,
            OneRoster = 4,
            PowerSchool = 5
        }

        private readonly MqCensusSessionCore m_oSession;
        private List<MappedField> m_lstMappedFields;

        public ImportRule(MqCensusSessionCore oSession, DtsRecord oRecord)
        {
            m_oSession = oSession;
            DtsRecord = oRecord;
            Logger = new ImportRuleLogger();
            DefaultValues = new List<DefaultValueField>();
        }

        public DtsRecord DtsRecord { get; private set; }
        public MqCensusSessionCore Session { get { return m_oSession; } }
        /// <summary>The project that holds the rule's record.</summary>
        public VNProject Project { get { return DtsRecord.Project; } }
        public ImportRuleLogger Logger { get; private set; }
        public List<DefaultValueField> DefaultValues { get; private set; }

        public int ID { get { return DtsRecord.ID; } }
        public string Name { get { return S(ConfigurationItem.DtsFields.Name); } }
        public SourceSystemType ImportSource { get { return (SourceSystemType)DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.SourceSystem); } }
        public ImportEntityType EntityType { get { return (ImportEntityType)DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.EntityType); } }
        public bool Enabled { get { return DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Enabled) != 0; } }
        public string TenantID { get { return S(ConfigurationItem.DtsFields.TenantID); } }
        public string ClientID { get { return S(ConfigurationItem.DtsFields.ClientID); } }
        public string SecretKey { get { return S(ConfigurationItem.DtsFields.SecretKey); } }
        public string ServiceURL { get { return S(ConfigurationItem.DtsFields.ServiceURL); } }
        public string UniqueFields { get { return S(ConfigurationItem.DtsFields.UniqueFields); } }
        public ImportNewItemsAndSyncEnum ImportNewItemsAndSync { get { return (ImportNewItemsAndSyncEnum)DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.ImportNewItemsAndSync); } }

        public int TotalProcessed { get; set; }
        public int TotalAdded { get; set; }
        public int TotalSynchronized { get; set; }
        public int TotalErrors { get; set; }

        private OrganizationAccount m_oOrganization;

        /// <summary>The organization the rule's records are given, or null when it names none.</summary>
        public OrganizationAccount Organization
        {
            get
            {
                int iID = DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Organization);
                return m_oOrganization ?? (iID > 0 ? new OrganizationAccount(m_oSession, iID) : null);
            }
            set { m_oOrganization = value; }
        }

        /// <summary>The rule's column mapping: the rows of tblFieldMap_ImpRule for the rule.</summary>
        public List<MappedField> MappedFields
        {
            get
            {
                if (m_lstMappedFields == null)
                {
                    DataTable oRows = m_oSession.DataStore(VNDataStore.DataStoreType.tCAR).ExecuteQuery("SELECT * FROM [tblFieldMap_ImpRule] WHERE [nID] = ?", ID).Tables[0];
                    m_lstMappedFields = oRows.Rows.Cast<DataRow>().Select(r => new MappedField
                    {
                        FieldID = Convert.ToInt32(r["nFieldID"]),
                        ExternalFieldName = Convert.ToString(r["tExternalFieldName"]),
                        InternalTableName = Convert.ToString(r["tInternalTableName"]),
                        Disabled = MqCenUtils.IfNullL(r["bDisabled"]) != 0,
                        CreateChoiceValIfMissing = MqCenUtils.IfNullL(r["bCreateChoiceValIfMissing"]) != 0
                    }).ToList();
                }
                return m_lstMappedFields;
            }
        }

        public ScheduledTask ScheduledTask
        {
            get { return new ScheduledTask(DtsRecord); }
        }

        public ScheduledTask GetScheduledTask()
        {
            return ScheduledTask;
        }

        /// <summary>True when the rule is enabled and its schedule is due.</summary>
        public bool IsTimeToRun()
        {
            return Enabled && ScheduledTask.IsTimeToRun();
        }

        /// <summary>Records that the rule ran now, so that it is due again after its interval.</summary>
        public void SetLastRunData(int iLogNumber)
        {
            ScheduledTask.FinishRun();
        }

        /// <summary>Sets the value a row gets for the field when it has none, in place of an earlier one.</summary>
        public void AddDefaultValue(DeclaredDtsField oField, string sValue)
        {
            DefaultValues.RemoveAll(d => d.FieldID == oField.ID);
            DefaultValues.Add(new DefaultValueField { FieldID = oField.ID, DefaultValue = sValue });
        }

        /// <summary>Starts a run: the counters go back to zero and, with bEraseLog, the log is emptied.</summary>
        public void InitializeImport(bool bEraseLog)
        {
            TotalProcessed = TotalAdded = TotalSynchronized = TotalErrors = 0;
            if (bEraseLog)
            {
                Logger.Clear();
            }
            Logger.LogInformation("Import rule " + Name + " (" + ID + ") started");
        }

        /// <summary>Saves the log and the counters to the rule's record: log 1 to the Total fields, log 2 to the Total...2 fields.</summary>
        public void CommitLog(int iLogNumber, string sHeader = null, bool bSave = true)
        {
            FieldValueCollection oValues = DtsRecord.FieldValuesToSave();
            oValues.Add(ConfigurationItem.DtsFields.Log, (sHeader == null ? "" : sHeader + "\n") + Logger.Text);
            oValues.Add(iLogNumber == 2 ? ConfigurationItem.DtsFields.Total_Processed2 : ConfigurationItem.DtsFields.Total_Processed, TotalProcessed);
            oValues.Add(iLogNumber == 2 ? ConfigurationItem.DtsFields.Total_Added2 : ConfigurationItem.DtsFields.Total_Added, TotalAdded);
            oValues.Add(iLogNumber == 2 ? ConfigurationItem.DtsFields.Total_Synchronized2 : ConfigurationItem.DtsFields.Total_Synchronized, TotalSynchronized);
            oValues.Add(ConfigurationItem.DtsFields.Total_Errors, TotalErrors);
            if (bSave)
            {
                DtsRecord.Update(oValues);
            }
        }

        /// <summary>Ends a run: logs its totals and saves them with the log.</summary>
        public void FinalizeImport(int iLogNumber)
        {
            Logger.LogInformation(string.Format("Import rule {0} finished: {1} processed, {2} added, {3} synchronized, {4} errors", Name, TotalProcessed, TotalAdded, TotalSynchronized, TotalErrors));
            CommitLog(iLogNumber);
        }

        /// <summary>When the last run ended; a run's LastRun is written only when it completes, so bCompletedOnly changes nothing.</summary>
        public DateTime GetLastCompletedImportTS(VNProject oProject, bool bCompletedOnly)
        {
            return ScheduledTask.LastRun;
        }

        /// <summary>When the rule last imported an asset into the project, or DateTime.MinValue.</summary>
        public DateTime LastTSRecordImported_Assets(VNProject oProject)
        {
            DateTime dLast;
            object oLast = oProject.ExecuteQuery("SELECT MAX([Last_Imported_Date]) FROM [tblDts] WHERE [IntegrationSource] = ?", cenDataStoreType.cenDat, ID).Tables[0].Rows[0][0];
            return DateTime.TryParse(MqCenUtils.IfNull(oLast), out dLast) ? dLast : DateTime.MinValue;
        }

        private string S(DeclaredDtsField oField)
        {
            return DtsRecord.GetFieldValueS(oField);
        }
    }

    /// <summary>Loads the census's import rules.</summary>
    public class ImportRuleCollection
    {
        public static List<ImportRule> Load(ImportRule.ImportEntityType eEntity, ImportRule.SourceSystemType eSource, MqCensusSessionCore oSession)
        {
            return LoadRules(oSession, "[EntityType] = ? AND [SourceSystem] = ?", (int)eEntity, (int)eSource);
        }

        public static List<ImportRule> LoadEnabled(ImportRule.ImportEntityType eEntity, ImportRule.SourceSystemType eSource, MqCensusSessionCore oSession)
        {
            return Load(eEntity, eSource, oSession).Where(r => r.Enabled).ToList();
        }

        /// <summary>The first rule of the entity type and source, or null.</summary>
        public static ImportRule GetFirst(ImportRule.ImportEntityType eEntity, ImportRule.SourceSystemType eSource, MqCensusSessionCore oSession)
        {
            return Load(eEntity, eSource, oSession).FirstOrDefault();
        }

        /// <summary>The configuration item (an import rule, a mail integration, ...) with this ID, whatever its source, or null.</summary>
        public static ImportRule Get(int iID, MqCensusSessionCore oSession)
        {
            return LoadRules(oSession, "[nID] = ?", iID).FirstOrDefault();
        }

        internal static List<ImportRule> LoadRules(MqCensusSessionCore oSession, string sWhere, params object[] aValues)
        {
            VNProject oRules = oSession.Projects.Get(VNProject.ProjTemplate.ImportRules);
            if (oRules == null)
            {
                return new List<ImportRule>();
            }
            DataTable oIDs = oRules.ExecuteQuery("SELECT [nID] FROM [tblDts] WHERE " + sWhere + " ORDER BY [nID]", cenDataStoreType.cenDat, aValues).Tables[0];
            return oIDs.Rows.Cast<DataRow>().Select(r => new ImportRule(oSession, oRules.Records.GetRecord(Convert.ToInt32(r[0])))).ToList();
        }
    }

    public class ImportRuleManager
    {
        private readonly MqCensusSessionCore m_oSession;

        public ImportRuleManager(MqCensusSessionCore oSession)
        {
            m_oSession = oSession;
        }

        /// <summary>The rules of every entity type that read from the source library.</summary>
        public List<ImportRule> GetTenantImportRules(MqCensus.SrcLibraryType eSource)
        {
            return ImportRuleCollection.LoadRules(m_oSession, "[SourceSystem] = ?", (int)eSource);
        }
    }

    /// <summary>
    /// A schedule kept in a record (an import rule or a settings record): it is due when its Interval (minutes) is
    /// set and has passed since its LastRun, or when it never ran; RunNow asks for a run at once.
    /// </summary>
    public class ScheduledTask
    {
        private readonly DtsRecord m_oRecord;

        public ScheduledTask(DtsRecord oRecord)
        {
            m_oRecord = oRecord;
        }

        /// <summary>The schedule of the settings record (none when the census lacks the record).</summary>
        public ScheduledTask(VNProject oSetup, ConfigurationItem.RecordIDs eRecord) : this(oSetup == null ? null : oSetup.Records.GetRecord((int)eRecord))
        {
        }

        public DtsRecord DtsRecord
        {
            get { return m_oRecord; }
        }

        public DateTime LastRun
        {
            get { return m_oRecord == null ? DateTime.MinValue : m_oRecord.GetFieldValueD(ConfigurationItem.DtsFields.LastRun); }
        }

        public YesNo.Values Enabled
        {
            get { return m_oRecord != null && m_oRecord.GetFieldValueL(ConfigurationItem.DtsFields.Enabled) != 0 ? YesNo.Values.Yes : YesNo.Values.No; }
        }

        public bool RunNow
        {
            get { return m_oRecord != null && m_oRecord.GetFieldValueL(ConfigurationItem.DtsFields.RunNow) != 0; }
        }

        public bool IsTimeToRun()
        {
            int iInterval = m_oRecord == null ? 0 : m_oRecord.GetFieldValueL(ConfigurationItem.DtsFields.Interval);
            return RunNow || (iInterval > 0 && LastRun.AddMinutes(iInterval) <= DateTime.Now);
        }

        /// <summary>The schedule is enabled when it has an interval.</summary>
        public void SetEnabledFromInterval()
        {
            if (m_oRecord != null)
            {
                m_oRecord.UpdateField(ConfigurationItem.DtsFields.Enabled.ID, m_oRecord.GetFieldValueL(ConfigurationItem.DtsFields.Interval) > 0 ? 1 : 0);
            }
        }

        /// <summary>Runs the task with the record's session when the schedule is due, and records the run when the task says it was done.</summary>
        public bool ExecuteIfTimeToRun(Func<MqCensusSessionCore, bool> fnTask)
        {
            if (Enabled != YesNo.Values.Yes || !IsTimeToRun() || !fnTask(m_oRecord.Project.Session))
            {
                return false;
            }
            FinishRun();
            return true;
        }

        public void FinishRun()
        {
            var oValues = m_oRecord.FieldValuesToSave();
            oValues.Add(ConfigurationItem.DtsFields.LastRun, DateTime.Now);
            oValues.Add(ConfigurationItem.DtsFields.RunNow, 0);
            m_oRecord.Update(oValues);
        }
    }

    /// <summary>The log of a rule's run: each line goes to MqEventLog and is kept for the rule's Log field.</summary>
    public class ImportRuleLogger
    {
        private readonly StringBuilder m_oText = new StringBuilder();

        public string Text
        {
            get { return m_oText.ToString(); }
        }

        public void LogInformation(string sMessage, MqEventLog.EventLogLevel eLevel = MqEventLog.EventLogLevel.Information)
        {
            MqEventLog.LogInformation(sMessage, eLevel);
            if (eLevel <= MqEventLog.EventLogLevel.Information)
            {
                m_oText.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + sMessage);
            }
        }

        public void LogInformation(string sMessage, EventLogSeverity eSeverity)
        {
            LogInformation(sMessage, eSeverity == EventLogSeverity.Critical ? MqEventLog.EventLogLevel.Critical : MqEventLog.EventLogLevel.Information);
        }

        public void Clear()
        {
            m_oText.Clear();
        }
    }

    /// <summary>A column of the source mapped to a field.</summary>
    public class MappedField
    {
        public int FieldID { get; set; }
        public string ExternalFieldName { get; set; }
        public string InternalTableName { get; set; }
        public bool Disabled { get; set; }
        public bool CreateChoiceValIfMissing { get; set; }
    }

    public class DefaultValueField
    {
        public int FieldID { get; set; }
        public string DefaultValue { get; set; }
    }

    /// <summary>A source row read through a rule's mapping.</summary>
    public class MappedDataRow
    {
        private readonly List<MappedField> m_lstMappedFields;

        public MappedDataRow(List<MappedField> lstMappedFields, DataRow oRow)
        {
            m_lstMappedFields = lstMappedFields;
            VNDataRow = new VNDataRow(oRow);
        }

        public VNDataRow VNDataRow { get; private set; }

        /// <summary>The row's value of the column mapped to the field; "" when none is.</summary>
        public string Get(DeclaredDtsField oField)
        {
            MappedField oMapped = m_lstMappedFields.FirstOrDefault(m => m.FieldID == oField.ID && !m.Disabled);
            return oMapped == null ? "" : VNDataRow.Get(oMapped.ExternalFieldName);
        }
    }

    /// <summary>The values of a multi-choice field, kept as their names separated by ";".</summary>
    public class MultiChoiceValues
    {
        public MultiChoiceValues(string sEncoded)
        {
            Values = (sEncoded ?? "").Split(';').Select(v => v.Trim()).Where(v => v != "").ToList();
        }

        public List<string> Values { get; private set; }

        /// <summary>The IDs of the values among the field's choices.</summary>
        public List<int> ValueIDs(Field oField)
        {
            return Values.Select(v => oField.ChoiceValues.IDFromName(v)).Where(i => i != ConfigConstants.NotFoundAsMinus_5555).ToList();
        }
    }
}
