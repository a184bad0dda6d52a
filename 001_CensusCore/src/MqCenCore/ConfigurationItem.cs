using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// A configuration item: a record of the census's configuration-items project (template dts).
    /// </summary>
    public class ConfigurationItem
    {
        public static class DtsFields
        {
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
        }
    }

    /// <summary>
    /// The census's settings (rows of tblSettings), the projects' properties (rows of tblProperties) and its
    /// configuration items.
    /// </summary>
    public class ConfigurationItemManager
    {
        /// <summary>The value is the setting's nID in tblSettings.</summary>
        public enum Setting
        {
            HTMLContentBodyHashing = 101,
            Trigger_holdAttachments = 102
        }

        /// <summary>The value is the property's nPropertyID in tblProperties.</summary>
        public enum Property
        {
            ImapConnectTimeout = 1,
            ImapReadTimeout = 2
        }

        public enum ConfigurationItemType
        {
            ConfigurationItem_dts
        }

        private readonly MqCensusSessionCore m_oSession;

        public ConfigurationItemManager(MqCensusSessionCore oSession)
        {
            m_oSession = oSession;
        }

        /// <summary>The setting's value, or null when the census doesn't set it.</summary>
        public object GetSettingValue(Setting eSetting)
        {
            return m_oSession.LicensesDataStore.ExecuteScalar("SELECT [tValue] FROM [tblSettings] WHERE [nID] = ?", (int)eSetting);
        }

        public YesNo.Values GetSettingValueYN(Setting eSetting)
        {
            return YesNo.Parse(GetSettingValue(eSetting));
        }

        /// <summary>The project's value of the property, or null when it has none.</summary>
        public object GetPropertyValue(Property eProperty, VNProject oProject)
        {
            return m_oSession.LicensesDataStore.ExecuteScalar("SELECT [tValue] FROM [tblProperties] WHERE [nPropertyID] = ? AND [nProjectID] = ?", (int)eProperty, oProject.ID);
        }

        /// <summary>The configuration item, or null when there is none with that ID.</summary>
        public DtsRecord GetRecord(ConfigurationItemType eType, int iRecordID)
        {
            VNProject oItems = m_oSession.Projects.Get(VNProject.ProjTemplate.dts);
            return oItems == null ? null : oItems.Records.GetRecord(iRecordID);
        }
    }
}
