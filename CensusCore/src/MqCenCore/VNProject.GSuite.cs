using System.Data;
using System.Linq;
using MqDBTools404;
using VNDBUtils;

namespace MqCenCore
{
    public partial class VNProject
    {
        /// <summary>The product's own stored queries; the value is the query's ID (100 is "System: Sync From Google").</summary>
        public enum SystemQuery
        {
            DevicesGoogle_Active = 101
        }
    }

    public partial class VNQueryCollection
    {
        /// <summary>The system query, or null when the project lacks it.</summary>
        public VNQuery Get(VNProject.SystemQuery eQuery)
        {
            return Get((int)eQuery);
        }
    }

    public partial class DtsRecord
    {
        /// <summary>True when the record meets the query's conditions (never for a missing query).</summary>
        public bool InQuery(VNQuery oQuery)
        {
            return oQuery != null && m_oProject.ExecuteQuery("SELECT [nID] FROM [tblDts] WHERE [nID] = ? AND " + oQuery.ConditionExpressions.Where, cenDataStoreType.cenDat,
                new object[] { ID }.Concat(oQuery.ConditionExpressions.Values).ToArray()).Tables[0].Rows.Count > 0;
        }

        /// <summary>The value of the field with this ID, or null when it has none (or the project no such field).</summary>
        public object GetFieldValue(int iFieldID)
        {
            CMqField oField = m_oProject.MqProject.Fields.Item(iFieldID);
            return oField == null ? null : GetFieldValue(new DeclaredDtsField(iFieldID, oField.FieldName));
        }
    }

    public partial class DtsRecordCollection
    {
        /// <summary>The named columns of at most iMaxRows records that meet the builder's conditions.</summary>
        public DataTable Get(SQLStatementBuilder oConditions, int iMaxRows, params string[] aFieldNames)
        {
            return m_oProject.ExecuteQuery("SELECT [" + string.Join("], [", aFieldNames) + "] FROM [tblDts]" + (oConditions.Where == "" ? "" : " WHERE " + oConditions.Where)
                + " ORDER BY [nID] LIMIT " + iMaxRows, cenDataStoreType.cenDat, oConditions.Values).Tables[0];
        }
    }
}
