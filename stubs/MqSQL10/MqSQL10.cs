// Stand-in for the product's MqSQL10 COM library: the SQL statement parts that the code builds (field lists, ORDER BY).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MqSQL10
{
    /// <summary>A field of a query, with its definition.</summary>
    public class CMqSQLField
    {
        public int FieldID { get; set; }
        public MqDBTools404.CMqField DtsField { get; set; }
    }

    public class CMqSQLFieldCol
    {
        private readonly List<CMqSQLField> m_lstFields = new List<CMqSQLField>();

        public void Add(CMqSQLField oField)
        {
            m_lstFields.Add(oField);
        }

        public IEnumerable Items()
        {
            return m_lstFields;
        }
    }

    /// <summary>One sort key: the column, and a criteria of "DESC " or "".</summary>
    public class CMqOrderByExpression
    {
        public string SortingColumn { get; set; } = "";
        public string Criteria { get; set; } = "";
    }

    public class CMqSQLStatement
    {
        public string OrderByClause { get; set; } = "";
    }

    public class CMqSQLEngine
    {
        /// <summary>The array's CMqOrderByExpression items as "[col] DESC, [col2]".</summary>
        public string GetOrderBy(ref object orderByArray)
        {
            IEnumerable oItems = orderByArray as IEnumerable;
            if (oItems == null)
            {
                return "";
            }
            return string.Join(", ", oItems.Cast<CMqOrderByExpression>()
                .Select(o => ("[" + o.SortingColumn + "] " + (o.Criteria ?? "").Trim()).TrimEnd()));
        }
    }
}
