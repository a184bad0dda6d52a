/*
 * Wraps a SQL statement together with the engine that renders its clauses, so a caller can set a
 * single-column sort by field ID. ConstructOrderBy builds the one-element array of order-by
 * expressions that the engine takes. AddOrderBy replaces the statement's order-by clause with the
 * engine's rendering of that array.
 */
using MqSQL10;
using System;

namespace CensusCore
{
    internal class SQLEngine
    {
        private CMqSQLStatement m_oSQLStatement;
        private CMqSQLEngine m_oSQLEngine;

        public SQLEngine(CMqSQLStatement oSQLStatement, CMqSQLEngine oSQLEngine)
        {
            m_oSQLStatement = oSQLStatement;
            m_oSQLEngine = oSQLEngine;
        }

        /// <summary>
        /// Add a new order by clause for database field.
        /// </summary>
        /// <param name="iFldID">Field ID</param>
        /// <param name="bDescending">TRUE if desceding sort (order).</param>
        /// <returns>TRUE if success.</returns>
        public bool AddOrderBy(int iFldID, bool bDescending)
        {
            try
            {
                object oOrderBy = ConstructOrderBy(iFldID, bDescending);
                // Any earlier order-by clause is overwritten, not extended; errors are logged and
                // give false.
                m_oSQLStatement.OrderByClause = m_oSQLEngine.GetOrderBy(ref oOrderBy);
                return true;
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// The sort column holds the field ID as text, so ID 42 descending gives column "42" with
        /// criteria "DESC ", and ascending leaves the criteria empty.
        /// </summary>
        public static object ConstructOrderBy(int iFldID, bool bDescending)
        {
            CMqOrderByExpression objOrderBy = new CMqOrderByExpression();
            object[] objOrderBys = new object[1];
            objOrderBy.SortingColumn = iFldID.ToString();
            if (bDescending)
            {
                objOrderBy.Criteria = "DESC ";
            }
            else
            {
                objOrderBy.Criteria = "";
            }
            objOrderBys[0] = objOrderBy;
            return objOrderBys;


        }
    }
}
