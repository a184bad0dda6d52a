/*
 * Checks whether a classic ASP request carries login credentials and redirects to a login page
 * when none are present. The user name and token are read from cookies or the query string.
 * Authorize calls GetAuthenticationParams, which CensusSessionCore also calls before it validates
 * a token.
 */
using System;
using System.Web;
using MqUtilsNET;
using ASPTypeLibrary;

namespace CensusCore
{ 
    internal class Authenticator
    {
        /// <summary>
        /// Checks for credentials only when the ASP session holds no CensusSessionCore entry.
        /// Either a user name or a token is enough, since nothing is validated here. The return URL
        /// is escaped into the rd parameter, and any exception is logged and yields false.
        /// </summary>
        public static bool Authorize(string sAuthURL, 
            string sRedirURL, 
            Response oResponse, 
            Session oSession,
            Request oRequest)
        {
            try
            {
                bool bAllowed = true;
                string sUser = "";
                string sToken = "";

                if (oSession["CensusSessionCore"] == null)
                {
                    GetAuthenticationParams(oRequest, ref sUser, ref sToken);
                    MqEventLog.LogInformation("Authorize - sUser=" + sUser + "; sToken=" + (sToken == "" ? "" : "***"), MqEventLog.EventLogLevel.DebugHigh);
                    if (sUser == "" && sToken == "")
                    {
                        oResponse.Redirect(sAuthURL + "?rd=" + Uri.EscapeDataString(sRedirURL));
                        bAllowed = false;
                    }
                }
                return bAllowed;
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                return false;
            }
        }

        /// <summary>
        /// Returns false only when reading throws; the ref values then hold whatever was read
        /// before the failure.
        /// </summary>
        public static bool GetAuthenticationParams(Request oRequest, ref string sUser, ref string sToken)
        {
            try
            {
                sUser = WebUtils.GetCookieVariable("UserAccessName", oRequest);
                sToken = WebUtils.GetCookieVariable("UserAccessToken", oRequest);

                // The query string is read only when both cookies are empty, so a single non-empty
                // cookie wins over any query-string values.
                if (sUser == "" && sToken == "")
                {
                    sUser = WebUtils.GetQueryStringVariable("UserAccessName", oRequest);
                    sToken = WebUtils.GetQueryStringVariable("UserAccessToken", oRequest);
                }
                return true;
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                return false;
            }
        }
    }
}
