/*
 * Reads a project's stored queries from tblSystemCustomQueries into VNQuery objects and builds the
 * SQL conditions that count and filter its tblDts records. Get turns a stored WHERE text into one
 * condition of a ConditionExpressionCollection, whose Where and Values are then passed together to
 * ExecuteQuery, as GetCount does. Values keep the order in which conditions were added, which must
 * match the order of their ? marks in Where.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqDBTools404;
using VNDBUtils;

namespace MqCenCore
{
    public partial class VNProject
    {
        /// <summary>The project's stored queries (tblSystemCustomQueries).</summary>
        public VNQueryCollection Queries
        {
            // A new collection on each read; every Get queries the database again, and Exists runs
            // the same query.
            get { return new VNQueryCollection(this); }
        }
    }

    public partial class VNQueryCollection
    {
        private readonly VNProject m_oProject;

        public VNQueryCollection(VNProject oProject)
        {
            m_oProject = oProject;
        }

        public bool Exists(int iID)
        {
            return Get(iID) != null;
        }

        /// <summary>The stored query, or null when the project has none with that ID.</summary>
        public VNQuery Get(int iID)
        {
            DataRow oRow = m_oProject.ExecuteQuery("SELECT [tCaption], [tWhere] FROM [tblSystemCustomQueries] WHERE [nID] = ?", cenDataStoreType.cenDat, iID).Tables[0].Rows.Cast<DataRow>().FirstOrDefault();
            if (oRow == null)
            {
                return null;
            }
            var oQuery = new VNQuery { Caption = MqCenUtilsNET.MqCenUtils.IfNull(oRow[0]) };
            string sWhere = MqCenUtilsNET.MqCenUtils.IfNull(oRow[1]);
            // An empty stored WHERE adds no condition, so the query's Where is 1 = 1 and it
            // matches every record.
            if (sWhere != "")
            {
                oQuery.ConditionExpressions.And(sWhere);
            }
            return oQuery;
        }
    }

    public class VNQuery
    {
        public VNQuery()
        {
            ConditionExpressions = new ConditionExpressionCollection();
        }

        public string Caption { get; set; }
        public ConditionExpressionCollection ConditionExpressions { get; private set; }
    }

    /// <summary>Conditions on a project's records, all of which must hold; each is SQL with ? marks for its values.</summary>
    public class ConditionExpressionCollection
    {
        private readonly List<string> m_lstConditions = new List<string>();
        private readonly List<object> m_lstValues = new List<object>();

        public int Count
        {
            get { return m_lstConditions.Count; }
        }

        public string Where
        {
            // Example: the conditions [A] = ? and [B] > 3 give ([A] = ?) AND ([B] > 3). The
            // parentheses keep an OR inside one condition from spreading to the others, and 1 = 1
            // keeps a bare WHERE valid when there are no conditions.
            get { return m_lstConditions.Count == 0 ? "1 = 1" : string.Join(" AND ", m_lstConditions.Select(c => "(" + c + ")")); }
        }

        public object[] Values
        {
            get { return m_lstValues.ToArray(); }
        }

        public void AndEquals(Field oField, int iValue)
        {
            And("[" + oField.Name + "] = ?", iValue);
        }

        public void And(string sCondition, params object[] aValues)
        {
            m_lstConditions.Add(sCondition);
            m_lstValues.AddRange(aValues);
        }

        /// <summary>The conditions as text, with their values in place of the ? marks.</summary>
        public string Print()
        {
            string[] aParts = Where.Split('?');
            // Example: the Where ([State] = ?) with the value 2 splits into ([State] = and ), then
            // rejoins as ([State] = 2); a mark beyond the values stays ?.
            return string.Concat(aParts.Select((p, i) => i == 0 ? p : (i <= m_lstValues.Count ? MqCenUtilsNET.MqCenUtils.IfNull(m_lstValues[i - 1]) : "?") + p));
        }
    }

    public partial class DtsRecordCollection
    {
        /// <summary>The first record whose ExternalID is the value, or null.</summary>
        public DtsRecord GetRecordWithExternalID(string sExternalID)
        {
            return GetRecord(Asset.DtsFields.ExternalID, sExternalID);
        }

        /// <summary>How many records meet the conditions.</summary>
        public int GetCount(ConditionExpressionCollection oConditions)
        {
            return MqCenUtilsNET.MqCenUtils.IfNullL(m_oProject.ExecuteQuery("SELECT COUNT(*) FROM [tblDts] WHERE " + oConditions.Where, cenDataStoreType.cenDat, oConditions.Values).Tables[0].Rows[0][0]);
        }
    }
}
