using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using MqCenCore;
using MqUtilsNET;

namespace ServiceCensusCore
{
    /// <summary>
    /// The web app (mounted at /connect/): the controllers' attribute routes and the conventional route, and the census's
    /// settings loaded into GlobalVariables through the service logon, with the Google sign-in's client.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapMvcAttributeRoutes();
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { id = UrlParameter.Optional });
            LoadSettings();
        }

        private static void LoadSettings()
        {
            try
            {
                var oLogon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                var oSession = new MqCensusSessionCore();
                if (oSession.OpenTrustedSession(oLogon.User, oLogon.CenSessionFile, "<trusted-session-key>"))
                {
                    GlobalVariables.Load(oSession);
                    new GSuiteAPI.GSuiteClient(oSession).ConfigureAuthentication();
                }
                oSession.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
