/*
 * Looks up web views in tblWebViews using the connection string from a shared CensusSessionCore,
 * and builds view URLs. GetViewURL calls GetViewName and GetProjectNameContainingView.
 * GetProjectNameContainingView gets the project id from GetProjectIDContainingView and then asks
 * the session core for the name. Each lookup opens its own OleDb connection and runs one scalar
 * query, so building one URL opens two connections. Progress is logged through MqEventLog.
 */
using System;
using System.Data.OleDb;
using MqUtilsNET;
using System.Web;



namespace CensusCore
{
    public class ViewsManager
    {
        /// <summary>
        /// Supplies both the connection string and project names; the constructor stores it without
        /// a null check.
        /// </summary>
        private CensusSessionCore _mqCensusSessionCore;

        public ViewsManager(CensusSessionCore mqCensusSessionCore)
        {
            _mqCensusSessionCore = mqCensusSessionCore;
        }

        public string GetViewName(int ViewID)
        {
            MqEventLog.LogInformation("Get view name for ViewID " + ViewID);
            string strConn = _mqCensusSessionCore.GetCensusWebConnectionString();

            // ViewID is an int, so the formatted SQL can only contain a number at this spot.
            string strSQL = String.Format("SELECT tViewName FROM tblWebViews WHERE nViewID = {0}", ViewID);
            using (OleDbConnection objConn = new OleDbConnection(strConn))
            {
                object result;
                try
                {
                    MqEventLog.LogInformation("DB connection open");
                    objConn.Open();
                    using (OleDbCommand objCMD = new OleDbCommand(strSQL, objConn))
                    {
                        result = objCMD.ExecuteScalar();
                    }
                }
                finally
                {
                    // This runs even if Open or the query throws. The connection itself is
                    // disposed by the using block.
                    MqEventLog.LogInformation("DB connection closed");
                }
                // ExecuteScalar returns null when no row matches, so an unknown id makes ToString
                // throw NullReferenceException; a DBNull value gives an empty string.
                return result.ToString();
            }
        }

        public string GetViewURL(int ViewID)
        {
            // Spaces are replaced before UrlEncode so they become underscores rather than "+".
            // Example: view "Open Items" in project "Help Desk" gives
            // "Help_Desk_Open_Items/HTML/censusmain.asp?View=Help_Desk%2FOpen_Items&State=2",
            // where %2F is an encoded slash.
            string viewName = GetViewName(ViewID).Replace(" ", "_");
            viewName = HttpUtility.UrlEncode(viewName);

            string projectName = GetProjectNameContainingView(ViewID).Replace(" ", "_");
            projectName = HttpUtility.UrlEncode(projectName);

            return String.Format("{0}_{1}/HTML/censusmain.asp?View={0}%2F{1}&State=2", projectName, viewName);
        }

        public int GetProjectIDContainingView(int ViewID)
        {
            MqEventLog.LogInformation("Get project name for ViewID " + ViewID);
            string strConn = _mqCensusSessionCore.GetCensusWebConnectionString();

            string strSQL = String.Format("SELECT nProjectID FROM tblWebViews WHERE nViewID = {0}", ViewID);
            using (OleDbConnection objConn = new OleDbConnection(strConn))
            {
                object result;
                try
                {
                    MqEventLog.LogInformation("DB connection open");
                    objConn.Open();
                    using (OleDbCommand objCMD = new OleDbCommand(strSQL, objConn))
                    {
                        result = objCMD.ExecuteScalar();
                    }
                }
                finally
                {
                    MqEventLog.LogInformation("DB connection closed");
                }
                // Unboxing needs the column value to be a boxed int. No row (null) throws
                // NullReferenceException, while DBNull or another numeric type throws
                // InvalidCastException.
                return (int) result;
            }
        }

        public string GetProjectNameContainingView(int ViewID)
        {
            int projectID = GetProjectIDContainingView(ViewID);
            return _mqCensusSessionCore.GetProjectName(projectID);
        }
    }
}
