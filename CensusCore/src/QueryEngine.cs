/*
 * Builds SQL fragments for a chosen query style, looks up custom query SQL by ID in an XML file,
 * and runs queries through the project manager held with the session. The static helpers find the
 * first column of a select text by cutting at its first AS, then use that column in the COUNT and
 * GROUP BY clauses.
 */
using System;
using System.Linq;
using MqDBTools404;
using VNDBUtils;
using System.Data;
using System.Web;
using System.Xml.Linq;
using MqSQL10;
using CensusCore.Common;
using MqCenUtilsNET;

namespace CensusCore
{
    public partial class QueryEngine
    {
        private CensusSessionCore _mqCensusCoreSession;
        private ProjectManager m_oVNProject;
        public QueryEngine(CensusSessionCore mqCensusCoreSession, ProjectManager oVNProject)
        {
            _mqCensusCoreSession = mqCensusCoreSession;
            m_oVNProject = oVNProject;
        }

        public static string GetSelectClause(string SelectStatement, QueryStyle queryStyle)
        {
            // FieldCount keeps the select and adds a count of its first column, Total replaces it
            // with COUNT(*), and FlatData or any other style returns it unchanged.
            switch (queryStyle)
            {
                case QueryStyle.FieldCount:
                    return CreateCountSelectClause(SelectStatement);
                case QueryStyle.FlatData:
                    return SelectStatement;
                case QueryStyle.Total:
                    return "COUNT(*)";
                default:
                    return SelectStatement;

            }
        }



        public static string GetGroupByClause(string selectStatement)
        {
            string newline = "\r\n";
            var fieldName = GetFieldFromStatement(selectStatement.Replace(newline, ""));
            return newline + "GROUP BY " + fieldName;

        }

        private static string CreateCountSelectClause(string selectStatement)
        {

            string newline = "\r\n";
            var selectOneLine = selectStatement.Replace(newline, "");
            var fieldName = GetFieldFromStatement(selectOneLine);
            // For "Tbl.Name AS [Name]" this gives a newline followed by "Tbl.Name AS [Name]
            // ,COUNT(Tbl.Name)".
            return newline + selectOneLine + " ," + "COUNT(" + fieldName + ")";
        }

        private static string GetFieldFromStatement(string sSelectStatement)
        {
            //Returns the first Column name from select statement
            int asIndex = sSelectStatement.IndexOf("AS");
            // A select text without an uppercase AS makes IndexOf return -1, and Substring then
            // throws.
            return sSelectStatement.Substring(0, asIndex).Trim();
        }
        /// <param name="QueryID">ID of the custom query to look up.</param>
        public string GetCustomQuerySQL(int QueryID)
        {
            string sQueryID = QueryID.ToString();
            XElement custQueries = XElement.Load(HttpContext.Current.Server.MapPath("CustomQueries.xml"));
            string sQueryType = "JetSQL";
            // SQL Server projects read the SQLServerSQL element; Jet and every other provider read
            // JetSQL.
            if (m_oVNProject.GetDataProvider() == cenProviderType.cenSQLServerDataStore)
                sQueryType = "SQLServerSQL";
            else if (m_oVNProject.GetDataProvider() == cenProviderType.cenJetDataStore)
                sQueryType = "JetSQL";


            // Returns the SQL of the first Query whose ID equals QueryID, or null when none
            // matches.
            return (from query in custQueries.Elements("Query")
                    where query.Element("ID").Value == sQueryID
                    select query.Element(sQueryType).Value).FirstOrDefault();

        }
        /// <param name="QueryID">The Query ID to retrieve the dataset from</param>
        /// <param name="FieldIDs">Optinal list of FieldIDs to apply to the Query. Make sure that the array contains the same amount of elements as the original query.</param>
        public DataSet GetQueryDataSet(int QueryID, int[] FieldIDs, QueryStyle queryStyle)
        {
            return m_oVNProject.ExecuteQuery(this.GetQuerySQL(QueryID, FieldIDs, queryStyle, true));
        }
    }

}
