namespace MqCenCore
{
    public partial class MqCensusSessionCore
    {
        /// <summary>The tblSettings row that holds the census's public URL.</summary>
        private const int PUBLIC_URL_SETTING = 130;

        /// <summary>The URL under which users reach the census's web apps ("" when the census sets none).</summary>
        public string PublicURL()
        {
            return MqCenUtilsNET.MqCenUtils.IfNull(LicensesDataStore.ExecuteScalar("SELECT [tValue] FROM [tblSettings] WHERE [nID] = ?", PUBLIC_URL_SETTING));
        }
    }
}
