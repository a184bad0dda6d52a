using System.Data;
using MqCenUtilsNET;
using MqDBTools404;
using VNDBUtils;

namespace CensusCore
{
    /// <summary>
    /// Queries on the project's data stores.
    /// </summary>
    public partial class ProjectManager
    {
        VNDBUtils.VNFieldCollection m_oFields;

        /// <summary>Runs the SQL on the project's main (Dat) data store.</summary>
        public DataSet ExecuteQuery(string sSQL)
        {
            return ExecuteQuery(sSQL, cenDataStoreType.cenDat);
        }

        /// <summary>Runs the SQL on one of the project's data stores, its values bound to its ? marks.</summary>
        public DataSet ExecuteQuery(string sSQL, cenDataStoreType eDataStore, params object[] aValues)
        {
            return new VNDataStore(MqCenUtils.GetDataStore(DataStores, eDataStore)).ExecuteQuery(sSQL, aValues);
        }

        public cenProviderType GetDataProvider()
        {
            return MqCenUtils.GetDataStore(DataStores, cenDataStoreType.cenDat).ProviderType;
        }
    }
}
