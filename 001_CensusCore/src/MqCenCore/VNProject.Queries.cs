using MqDBTools404;

namespace MqCenCore
{
    public partial class VNProject
    {
        /// <summary>The project's stored queries (tblSystemCustomQueries).</summary>
        public VNQueryCollection Queries
        {
            get { return new VNQueryCollection(this); }
        }
    }

    public class VNQueryCollection
    {
        private readonly VNProject m_oProject;

        public VNQueryCollection(VNProject oProject)
        {
            m_oProject = oProject;
        }

        public bool Exists(int iID)
        {
            return m_oProject.ExecuteQuery("SELECT [nID] FROM [tblSystemCustomQueries] WHERE [nID] = ?", cenDataStoreType.cenDat, iID).Tables[0].Rows.Count > 0;
        }
    }
}
