using VNDBUtils;

namespace MqCenCore
{
    /// <summary>A record of the configuration-items project, such as one of the settings records.</summary>
    public partial class ConfigurationItem
    {
        /// <summary>The settings records; the value is the record's ID.</summary>
        public enum RecordIDs
        {
            MvWSISettings = 101,
            Import = 102,
            SCCM_Exporter = 103,
            VAM_Exporter = 104,
            NCM_SolarWinds_Integration = 105,
            Software_Discovery_Scanner_Interval = 106,
            Actions_Execution_Interval = 107,
            Asset_Depreciation_Calculation = 108,
            Users_Not_Seen_Recently_Action = 109,
            Update_Installation_Numbers = 110,
            DeleteSampleData = 111
        }

        public static partial class DtsFields
        {
            public static readonly DeclaredDtsField TypesToImport_PowerSchool = new DeclaredDtsField(126, "TypesToImport_PowerSchool");
            public static readonly DeclaredDtsField TypesToImport_OneRoster = new DeclaredDtsField(127, "TypesToImport_OneRoster");
            public static readonly DeclaredDtsField UseLocalConnector = new DeclaredDtsField(180, "UseLocalConnector");
            public static readonly DeclaredDtsField Change_the_Status_of_the_User_to = new DeclaredDtsField(181, "Change_the_Status_of_the_User_to");
            public static readonly DeclaredDtsField RunNow = new DeclaredDtsField(182, "RunNow");
        }

        private readonly MqCensusSessionCore m_oSession;

        public ConfigurationItem(MqCensusSessionCore oSession)
        {
            m_oSession = oSession;
        }

        public int ID { get; set; }

        /// <summary>The record, or null when the configuration-items project has none with this ID.</summary>
        public DtsRecord DtsRecord
        {
            get
            {
                VNProject oItems = m_oSession.Projects.Get(VNProject.ProjTemplate.dts);
                return oItems == null ? null : oItems.Records.GetRecord(ID);
            }
        }

        /// <summary>The values of a multi-choice field, or null when the record or the value is missing.</summary>
        public MultiChoiceValues GetFieldValueMC(DeclaredDtsField oField)
        {
            DtsRecord oRecord = DtsRecord;
            return oRecord == null ? null : oRecord.GetFieldValueMC(oField);
        }
    }

    public partial class ConfigurationItemManager
    {
        public ConfigurationItem GetRecord(ConfigurationItem.RecordIDs eRecord)
        {
            return new ConfigurationItem(m_oSession) { ID = (int)eRecord };
        }

        /// <summary>The schedule kept in the settings record.</summary>
        public ScheduledTask GetScheduledTask(ConfigurationItem.RecordIDs eRecord)
        {
            return new ScheduledTask(m_oSession.Projects.Get(VNProject.ProjTemplate.Setup), eRecord);
        }
    }
}
