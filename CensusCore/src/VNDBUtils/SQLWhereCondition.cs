using System.Collections.Generic;

namespace VNDBUtils
{
    /// <summary>
    /// The WHERE conditions of an SQLStatementBuilder, joined by AND, with the values of their ? marks in order.
    /// </summary>
    public class SQLWhereCondition
    {
        private readonly List<string> m_lstConditions = new List<string>();
        private readonly List<object> m_lstValues = new List<object>();

        /// <summary>The condition text, its values as ? marks.</summary>
        public string Text
        {
            get { return string.Join(" AND ", m_lstConditions); }
        }

        internal object[] Values
        {
            get { return m_lstValues.ToArray(); }
        }

        internal void Add(string sCondition, params object[] aValues)
        {
            m_lstConditions.Add(sCondition);
            m_lstValues.AddRange(aValues);
        }

        /// <summary>Adds all the conditions of oOther (in parentheses) and their values.</summary>
        internal void And(SQLWhereCondition oOther)
        {
            if (oOther != null && oOther.m_lstConditions.Count > 0)
            {
                Add("(" + oOther.Text + ")", oOther.Values);
            }
        }
    }
}
