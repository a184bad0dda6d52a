using System.Linq;
using CensusCore.Common;
using MqDBTools404;

namespace CensusCore
{
    public partial class QueryEngine
    {
        /// <summary>
        /// The SQL of the stored query QueryID over the given fields of the project's records: the fields as the select
        /// list in the given style, the query's condition from tblSystemCustomQueries when bApplyCondition is set.
        /// </summary>
        public string GetQuerySQL(int QueryID, int[] FieldIDs, QueryStyle queryStyle, bool bApplyCondition)
        {
            var oFields = FieldIDs.Select(id => m_oVNProject.MqProject.Fields.Item(id)).Where(f => f != null).ToList();
            string sSelect = string.Join(", ", oFields.Select(f => "[" + f.TableName + "].[" + f.FieldName + "] AS [" + f.Caption + "]"));
            string sSQL = "SELECT " + GetSelectClause(sSelect, queryStyle) + " FROM [tblDts]";
            if (bApplyCondition)
            {
                object oWhere = m_oVNProject.ExecuteQuery("SELECT [tWhere] FROM [tblSystemCustomQueries] WHERE [nID] = ?", cenDataStoreType.cenDat, QueryID).Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[0]).FirstOrDefault();
                if (oWhere != null && oWhere.ToString() != "")
                {
                    sSQL += " WHERE " + oWhere;
                }
            }
            if (queryStyle == QueryStyle.FieldCount)
            {
                sSQL += GetGroupByClause(sSelect);
            }
            return sSQL;
        }
    }
}
