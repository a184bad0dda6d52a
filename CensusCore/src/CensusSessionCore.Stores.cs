/*
 * Gives the session's data stores by type, each looked up in the engine session's DataStores list.
 * It offers the users store wrapped for queries, the connection strings of the licenses, users and
 * web stores, and a project's name read from the licenses store.
 */
using MqCenUtilsNET;
using MqDBTools404;
using VNDBUtils;

namespace CensusCore
{
    /// <summary>
    /// The session's data stores, as the engine's session lists them.
    /// </summary>
    public partial class CensusSessionCore
    {
        public VNDataStore GetUsersDataStore()
        {
            return new VNDataStore(GetDataStore(cenDataStoreType.cenUsers));
        }

        public string GetCensusLicensesConnectionString()
        {
            return GetDataStore(cenDataStoreType.cenLicenses).ConnectionString;
        }

        public string GetUsersAndContactsConnectionString()
        {
            return GetDataStore(cenDataStoreType.cenUsers).ConnectionString;
        }

        public string GetCensusWebConnectionString()
        {
            return GetDataStore(cenDataStoreType.cenCensusWeb).ConnectionString;
        }

        public string GetProjectName(int projectID)
        {
            var oLicenses = new VNDataStore(GetDataStore(cenDataStoreType.cenLicenses));
            // An ID with no project row gives an empty string rather than null.
            return (oLicenses.ExecuteScalar("SELECT [tName] FROM [tblProjects] WHERE [nID] = ?", projectID) ?? "").ToString();
        }

        private CMqDataStore GetDataStore(cenDataStoreType eType)
        {
            // Every public member of this part goes through this lookup.
            return MqCenUtils.GetDataStore(CenSessionApp.DataStores, eType);
        }
    }
}
