using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace VNDBUtils
{
    /// <summary>
    /// Builds a SELECT (or an UPDATE) with [bracketed] names and its values as ? parameters. GetSQL gives a new string
    /// instance each time and keeps the values with that instance, so VNDataStore binds them when handed the
    /// string alone.
    /// </summary>
    public class SQLStatementBuilder
    {
        private static readonly ConditionalWeakTable<string, object[]> s_oValues = new ConditionalWeakTable<string, object[]>();
        private readonly SQLWhereCondition m_oWhere = new SQLWhereCondition();
        private string m_sSelect = "";
        private readonly List<string> m_lstSets = new List<string>();
        private readonly List<object> m_lstSetValues = new List<object>();

        public SQLStatementBuilder()
        {
        }

        /// <summary>The condition text (values as ? marks), e.g. for logs.</summary>
        public string Where
        {
            get { return m_oWhere.Text; }
        }

        public SQLWhereCondition WhereCondition
        {
            get { return m_oWhere; }
        }

        /// <summary>The values of the ? marks of the SET list and of Where, in order.</summary>
        internal object[] Values
        {
            get { return m_lstSetValues.Concat(m_oWhere.Values).ToArray(); }
        }

        public void SelectAll(string sTable)
        {
            m_sSelect = "SELECT * FROM [" + sTable + "]";
        }

        public void Select(string sField, string sTable)
        {
            m_sSelect = "SELECT [" + sField + "] FROM [" + sTable + "]";
        }

        /// <summary>Starts an UPDATE of the table; its columns are set by AddUpdateSet and AddUpdateSetToNull.</summary>
        public void Start_Update(string sTable)
        {
            m_sSelect = "UPDATE [" + sTable + "] SET ";
        }

        public void AddUpdateSet(string sColumn, object oValue)
        {
            m_lstSets.Add("[" + sColumn + "] = ?");
            m_lstSetValues.Add(oValue is DateTime ? ((DateTime)oValue).ToString("yyyy-MM-dd HH:mm:ss") : oValue);
        }

        public void AddUpdateSetToNull(string sColumn)
        {
            m_lstSets.Add("[" + sColumn + "] = NULL");
        }

        public void AddEqualCondition(string sColumn, object oValue)
        {
            m_oWhere.Add("[" + sColumn + "] = ?", oValue);
        }

        public void AddEqualCondition(DeclaredDtsField oField, object oValue)
        {
            AddEqualCondition(oField.Name, oValue);
        }

        public void AddCondition_IsNull(string sColumn)
        {
            m_oWhere.Add("[" + sColumn + "] IS NULL");
        }

        public void AddCondition_IsNull(DeclaredDtsField oField)
        {
            AddCondition_IsNull(oField.Name);
        }

        public void AddCondition_IsNotNull(string sColumn)
        {
            m_oWhere.Add("[" + sColumn + "] IS NOT NULL");
        }

        public void AddCondition_IsNotNull(DeclaredDtsField oField)
        {
            AddCondition_IsNotNull(oField.Name);
        }

        /// <summary>The column's date is before dValue (dates are kept as "yyyy-MM-dd HH:mm:ss" text).</summary>
        public void AddLTCondition(string sColumn, System.DateTime dValue)
        {
            m_oWhere.Add("[" + sColumn + "] < ?", dValue.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>Adds the conditions of another builder (its WhereCondition), with their values.</summary>
        public void AndToAllWhere(SQLWhereCondition oCondition)
        {
            m_oWhere.And(oCondition);
        }

        public string GetSQL()
        {
            string sWhere = Where;
            string sSQL = (m_sSelect + string.Join(", ", m_lstSets) + (sWhere == "" ? "" : " WHERE " + sWhere)).Trim();
            if (sSQL == "")
            {
                return sSQL;
            }
            sSQL = new string(sSQL.ToCharArray());
            s_oValues.Add(sSQL, Values);
            return sSQL;
        }

        /// <summary>The values kept for an SQL text that GetSQL gave; none for any other text.</summary>
        internal static object[] ValuesOf(string sSQL)
        {
            object[] aValues;
            return sSQL != null && s_oValues.TryGetValue(sSQL, out aValues) ? aValues : new object[0];
        }
    }
}
