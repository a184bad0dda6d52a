/*
 * Declares the fields of configuration-item records by ID and column name.
 * ConfigurationItemManager reads the census-wide settings and the per-project properties from the
 * session's licenses data store, using each enum value as the row key. GetSettingValue runs the
 * settings query, and the number and yes/no readers convert its text, so all three read the same
 * row. GetRecord fetches a configuration-item record from the project of template dts. Nothing is
 * cached: each call runs a new query.
 */
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A configuration item: a record of the census's configuration-items project (template dts).
    /// </summary>
    public partial class ConfigurationItem
    {
        public static partial class DtsFields
        {
            /// <summary>
            /// Each pairs a field ID with its column; some pairs, such as Name (2, tTitle) and
            /// Organization (69), are the same as the asset fields'.
            /// </summary>
            public static readonly DeclaredDtsField AccessToken = new DeclaredDtsField(40, "AccessToken");
            public static readonly DeclaredDtsField RefreshToken = new DeclaredDtsField(41, "RefreshToken");
            public static readonly DeclaredDtsField TokenURL = new DeclaredDtsField(42, "TokenURL");
            public static readonly DeclaredDtsField ClientID = new DeclaredDtsField(43, "ClientID");
            public static readonly DeclaredDtsField ClientSecret = new DeclaredDtsField(44, "ClientSecret");
            public static readonly DeclaredDtsField Method = new DeclaredDtsField(45, "Method");
            public static readonly DeclaredDtsField Domain = new DeclaredDtsField(46, "Domain");
            public static readonly DeclaredDtsField HostName = new DeclaredDtsField(47, "HostName");
            public static readonly DeclaredDtsField Port = new DeclaredDtsField(48, "Port");
            public static readonly DeclaredDtsField Username = new DeclaredDtsField(49, "Username");
            public static readonly DeclaredDtsField Password = new DeclaredDtsField(50, "Password");
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(2, "tTitle");
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(69, "Organization");
            public static readonly DeclaredDtsField SourceSystem = new DeclaredDtsField(100, "SourceSystem");
            public static readonly DeclaredDtsField EntityType = new DeclaredDtsField(101, "EntityType");
            public static readonly DeclaredDtsField Enabled = new DeclaredDtsField(102, "Enabled");
            public static readonly DeclaredDtsField TenantID = new DeclaredDtsField(103, "TenantID");
            public static readonly DeclaredDtsField SecretKey = new DeclaredDtsField(104, "SecretKey");
            public static readonly DeclaredDtsField ServiceURL = new DeclaredDtsField(105, "ServiceURL");
            public static readonly DeclaredDtsField Source_Filter_1 = new DeclaredDtsField(106, "Source_Filter_1");
            public static readonly DeclaredDtsField Source_Filter_2 = new DeclaredDtsField(107, "Source_Filter_2");
            public static readonly DeclaredDtsField MaxToProcess = new DeclaredDtsField(108, "MaxToProcess");
            public static readonly DeclaredDtsField UniqueFields = new DeclaredDtsField(109, "UniqueFields");
            public static readonly DeclaredDtsField ImportNewItemsAndSync = new DeclaredDtsField(110, "ImportNewItemsAndSync");
            public static readonly DeclaredDtsField Log = new DeclaredDtsField(111, "Log");
            public static readonly DeclaredDtsField EntitiesToSynchronize = new DeclaredDtsField(112, "EntitiesToSynchronize");
            /// <summary>
            /// Unlike the others, this one is declared with two names, nCompositeID and
            /// ImportFiles.
            /// </summary>
            public static readonly DeclaredDtsField ImportFiles = new DeclaredDtsField(113, "nCompositeID", "ImportFiles");
            public static readonly DeclaredDtsField Planned_End_Date = new DeclaredDtsField(114, "Planned_End_Date");
            public static readonly DeclaredDtsField Total_Processed = new DeclaredDtsField(115, "Total_Processed");
            public static readonly DeclaredDtsField Total_Added = new DeclaredDtsField(116, "Total_Added");
            public static readonly DeclaredDtsField Total_Synchronized = new DeclaredDtsField(117, "Total_Synchronized");
            public static readonly DeclaredDtsField Total_Errors = new DeclaredDtsField(118, "Total_Errors");
            public static readonly DeclaredDtsField Total_Processed2 = new DeclaredDtsField(119, "Total_Processed2");
            public static readonly DeclaredDtsField Total_Added2 = new DeclaredDtsField(120, "Total_Added2");
            public static readonly DeclaredDtsField Total_Synchronized2 = new DeclaredDtsField(121, "Total_Synchronized2");
            public static readonly DeclaredDtsField LastImportedItem = new DeclaredDtsField(122, "LastImportedItem");
            public static readonly DeclaredDtsField LastRun = new DeclaredDtsField(123, "LastRun");
            public static readonly DeclaredDtsField Interval = new DeclaredDtsField(124, "Interval");
            public static readonly DeclaredDtsField MaximumItems = new DeclaredDtsField(125, "MaximumItems");
        }
    }

    /// <summary>
    /// The census's settings (rows of tblSettings), the projects' properties (rows of tblProperties) and its
    /// configuration items.
    /// </summary>
    public partial class ConfigurationItemManager
    {
        /// <summary>The value is the setting's nID in tblSettings.</summary>
        public enum Setting
        {
            /// <summary>
            /// Each value is the nID of its row, so renumbering one makes every reader of that
            /// setting read a different row.
            /// </summary>
            HTMLContentBodyHashing = 101,
            Trigger_holdAttachments = 102,
            ImportUniqueFields = 103,
            No_Users_Seen_After_this_Days = 104,
            AzureEnabled = 150,
            CensusUserNamePolicy = 151,
            AuthenticationViaGoogle = 200
        }

        /// <summary>The value is the property's nPropertyID in tblProperties.</summary>
        public enum Property
        {
            /// <summary>
            /// These IDs are matched together with a project's ID, so the same property can hold a
            /// different value in each project.
            /// </summary>
            ImapConnectTimeout = 1,
            ImapReadTimeout = 2
        }

        public enum ConfigurationItemType
        {
            ConfigurationItem_dts
        }

        private readonly MqCensusSessionCore m_oSession;

        /// <summary>
        /// Holds only the session; every read below goes through its data store or its projects.
        /// </summary>
        public ConfigurationItemManager(MqCensusSessionCore oSession)
        {
            m_oSession = oSession;
        }

        /// <summary>The setting's value, or "" when the census doesn't set it.</summary>
        public string GetSettingValue(Setting eSetting)
        {
            // Settings are census-wide and are read from the licenses data store, not from a
            // project; the enum value is the query's only parameter.
            return MqCenUtils.IfNull(m_oSession.LicensesDataStore.ExecuteScalar("SELECT [tValue] FROM [tblSettings] WHERE [nID] = ?", (int)eSetting));
        }

        public int GetSettingValueL(Setting eSetting)
        {
            // Converts the setting's text with IfNullL; a setting the census doesn't set reaches
            // IfNullL as "".
            return MqCenUtilsNET.MqCenUtils.IfNullL(GetSettingValue(eSetting));
        }

        public YesNo.Values GetSettingValueYN(Setting eSetting)
        {
            // Parses the same text with YesNo.Parse; what an empty or unknown value gives is
            // decided by that parser.
            return YesNo.Parse(GetSettingValue(eSetting));
        }

        /// <summary>The project's value of the property, or null when it has none.</summary>
        public object GetPropertyValue(Property eProperty, VNProject oProject)
        {
            // Matched on both the property ID and the project ID; the scalar is returned as the
            // store gives it, with no conversion, so callers must convert it themselves.
            return m_oSession.LicensesDataStore.ExecuteScalar("SELECT [tValue] FROM [tblProperties] WHERE [nPropertyID] = ? AND [nProjectID] = ?", (int)eProperty, oProject.ID);
        }

        /// <summary>The configuration item, or null when there is none with that ID.</summary>
        public DtsRecord GetRecord(ConfigurationItemType eType, int iRecordID)
        {
            // The same lookup as ConfigurationItem.DtsRecord: first the project of template dts,
            // then its record by ID.
            VNProject oItems = m_oSession.Projects.Get(VNProject.ProjTemplate.dts);
            // Returns null both when the session has no such project and when the project has no
            // record with that ID.
            return oItems == null ? null : oItems.Records.GetRecord(iRecordID);
        }
    }
}
