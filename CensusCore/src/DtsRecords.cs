/*
 * Copies the records of a project that match a SQL condition. GetIDs resolves the nID field to its
 * real column and table, then selects those IDs using the caller's WHERE text. Copy passes each
 * ID, together with the default-values string, to the project's record manager.
 */
using System.Collections.Generic;
using System.Linq;
using MqUtilsNET;
using MqCenInt;
using MqDBTools404;
using VNDBUtils;
using MqCenX20;

namespace CensusCore
{
    public class DtsRecords
    {
        private CensusSessionCore m_CenSession;
        private ProjectManager m_oVITProject;

        public DtsRecords(IMqCenApp oCenApp, ProjectManager oVITProject)
        {
            m_CenSession = new CensusSessionCore(oCenApp);
            m_oVITProject = oVITProject;
        }

        /// <summary>
        /// With no project nothing is copied, and the result is true in every case. Errors from the
        /// query or from a copy are not caught here.
        /// </summary>
        public bool Copy(string sWhereMeetConditions, string sDefaultValues)
        {
            if (m_oVITProject != null)
            {
                IMqERecordsMgr mgr = (IMqERecordsMgr)m_oVITProject.MqProject.Record;
                int[] iIDs = GetIDs(sWhereMeetConditions);
                foreach (int i in iIDs)
                {
                    mgr.Copy(i, sDefaultValues);
                }
            }
            return true;
        }

        private readonly string FLD_ID = "nID";
        /// <summary>
        /// sWhereMeetConditions is appended to the SQL exactly as given, so it must be a valid
        /// WHERE expression. The first column of each row is read as a 32-bit integer.
        /// </summary>
        public int[] GetIDs(string sWhereMeetConditions)
        {
            VNFieldCollection oCol = new VNFieldCollection(m_oVITProject.MqProject.Fields);
            CMqField oFld = oCol.GetField(FLD_ID, TableRelationshipType.undetected_relationship);

            string sqlCommand = "SELECT [" + oFld.FieldName + "] FROM [" + oFld.TableName + "] WHERE " + sWhereMeetConditions;
            var ds = m_oVITProject.ExecuteQuery(sqlCommand);
            List<int> lstIDs = new List<int>();
            using (var dr = ds.CreateDataReader())
            {
                while (dr.Read())
                {
                    lstIDs.Add(dr.GetInt32(0));
                }
            }

            return lstIDs.ToArray();
        }
    }
}
