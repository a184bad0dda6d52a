/*
 * Authorizes an ASP request and returns the CensusSessionCore for it, kept in the ASP session
 * under the key CensusSessionCore so that later requests reuse it. When asked, it also opens the
 * project named in the request path and makes it the session's current project. Any exception is
 * logged and turned into a null result, and a failed authorization also returns null.
 */
using CensusCore;
using MqUtilsNET;
using MqCenX20;
using System;
using System.Linq;

namespace CensusCore
{
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class VNCenSessCoreMgr
    {
        /// Get an authorized session
        [System.Runtime.InteropServices.ComVisibleAttribute(true)]
        public CensusSessionCore GetAuthorizedSession( string sAuthURL, string sRedirURL, bool bOpenProjFromPath,  ASPTypeLibrary.Session oSession, ASPTypeLibrary.Response oResponse, ASPTypeLibrary.Request oRequest )
        {
            try
            {


                // An empty redirect URL falls back to the URL of the current request before
                // authorization.
                if ( sRedirURL == "" ) {
                    sRedirURL = WebUtils.GetCurrentURL(oRequest);
                }
                MqEventLog.LogInformation( "GetAuthorizedSession sRedirURL=" + sRedirURL, MqEventLog.EventLogLevel.GetAuthorizedSession );
                if (Authenticator.Authorize(sAuthURL, sRedirURL, oResponse, oSession, oRequest))
                {
                    MqEventLog.LogInformation( "GetAuthorizedSession. Authorized.", MqEventLog.EventLogLevel.GetAuthorizedSession );

                    CensusSessionCore censusSessionCore = GetCenSessionCore(oSession, oRequest);

                    // The project is opened only when the flag is set, a session core exists and
                    // that core has an application object; otherwise the core is returned without
                    // a new project.
                    if (bOpenProjFromPath && censusSessionCore != null)
                    {
                        IMqCenApp cenApp = censusSessionCore.CenSessionApp;
                        if (cenApp != null)
                        {

                            var sProjectName = WebViewURL.GetProjNameFromPath ( oRequest );
                            MqEventLog.LogInformation( "GetAuthorizedSession sProjectName=" + sProjectName, MqEventLog.EventLogLevel.GetAuthorizedSession );
                            // OpenProject takes its arguments by ref, so the name and the
                            // server-files flag go through local variables.
                            object oProjectName = sProjectName;
                            bool bServerFiles = false;
                            censusSessionCore.CurrentProject = new ProjectManager(cenApp.OpenProject(ref oProjectName, ref bServerFiles), censusSessionCore);
                        }
                    }

                    return censusSessionCore;
                }
                else
                {
                    return null;
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return null;
            }
        }

        private CensusSessionCore GetCenSessionCore( ASPTypeLibrary.Session oSession, ASPTypeLibrary.Request oRequest )
        {
            try
            {
                // Get the cen session core from the ASP session if present, otherwise create new & open.
                CensusSessionCore oCensusSessionCore;
                // An existing core in the ASP session is reused; a new one is kept in the session
                // for the next requests.
                if (oSession["CensusSessionCore"] != null)
                {
                    oCensusSessionCore = (CensusSessionCore)oSession["CensusSessionCore"];
                }
                else
                {
                    oCensusSessionCore = new CensusSessionCore();
                    // When OpenSession fails, null is stored under the session key, so the next
                    // request finds no core and tries to open a new one again.
                    if (!oCensusSessionCore.OpenSession(oRequest))
                    {
                        oCensusSessionCore = null;
                    }
                    oSession["CensusSessionCore"] = oCensusSessionCore;
                }

                return oCensusSessionCore;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return null;
            }
        }
    }
}
