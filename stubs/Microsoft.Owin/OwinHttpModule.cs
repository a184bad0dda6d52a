// Stand-in for Katana's OwinHttpModule with the cookie and OpenID Connect (Azure AD) middlewares that the web app's
// missing Startup would configure. The sign-in page below stands in for Azure AD: it checks nothing that Azure AD
// would check (no password, no token, no tenant); whoever names a user there is signed in as that user.
using System;
using System.Security.Claims;
using System.Text;
using System.Web;

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>
    /// Gives each request the user of its sign-in cookie (claims "name", ClaimTypes.Name and NameIdentifier); serves the
    /// sign-in page at signin-oidc under the application (signin-oidc?upn=USER&amp;name=NAME&amp;ReturnUrl=PATH sets the
    /// cookie and goes to ReturnUrl); and sends a request refused for want of a user (401) to that page.
    /// </summary>
    public class OwinHttpModule : IHttpModule
    {
        internal const string COOKIES = "Cookies";
        internal const string OPEN_ID_CONNECT = "OpenIdConnect";
        private const string COOKIE_NAME = ".AspNet.Cookies";
        private const string SIGN_IN_PAGE = "signin-oidc";

        public void Init(HttpApplication oApp)
        {
            oApp.AuthenticateRequest += (s, e) => Authenticate(new HttpContextWrapper(oApp.Context));
            oApp.EndRequest += (s, e) => Challenge(new HttpContextWrapper(oApp.Context));
        }

        public void Dispose()
        {
        }

        internal static void DropCookie(HttpContextBase oContext)
        {
            oContext.Response.Cookies.Add(new HttpCookie(COOKIE_NAME, "") { Path = oContext.Request.ApplicationPath, Expires = DateTime.Now.AddYears(-1), HttpOnly = true });
        }

        private static void Authenticate(HttpContextBase oContext)
        {
            HttpCookie oCookie = oContext.Request.Cookies[COOKIE_NAME];
            string[] aValues = null;
            try
            {
                aValues = Encoding.UTF8.GetString(Convert.FromBase64String(oCookie == null ? "" : oCookie.Value)).Split('\n');
            }
            catch (FormatException)
            {
                // Not a sign-in cookie of this module: no user.
            }
            if (aValues != null && aValues.Length == 3)
            {
                var oIdentity = new ClaimsIdentity(COOKIES);
                oIdentity.AddClaim(new Claim(ClaimTypes.Name, aValues[0]));
                oIdentity.AddClaim(new Claim("name", aValues[1]));
                oIdentity.AddClaim(new Claim(ClaimTypes.NameIdentifier, aValues[2]));
                oContext.User = new ClaimsPrincipal(oIdentity);
            }
            if (oContext.Request.AppRelativeCurrentExecutionFilePath.Equals("~/" + SIGN_IN_PAGE, StringComparison.OrdinalIgnoreCase))
            {
                SignIn(oContext);
            }
        }

        /// <summary>With a user (upn), sets the sign-in cookie and goes back; without one, shows the form that asks for it.</summary>
        private static void SignIn(HttpContextBase oContext)
        {
            string sUser = oContext.Request.QueryString["upn"];
            string sReturn = oContext.Request.QueryString["ReturnUrl"] ?? oContext.Request.ApplicationPath;
            if (string.IsNullOrEmpty(sUser))
            {
                oContext.Response.ContentType = "text/html";
                oContext.Response.Write("<html><body><h1>Sign in (stand-in for Azure AD: nothing is checked)</h1><form method='get'>User: <input name='upn'/> Name: <input name='name'/>"
                    + "<input type='hidden' name='ReturnUrl' value='" + HttpUtility.HtmlAttributeEncode(sReturn) + "'/><input type='submit'/></form></body></html>");
            }
            else
            {
                string sName = oContext.Request.QueryString["name"];
                string sValue = sUser + "\n" + (string.IsNullOrEmpty(sName) ? sUser : sName) + "\n" + (oContext.Request.QueryString["oid"] ?? sUser);
                oContext.Response.Cookies.Add(new HttpCookie(COOKIE_NAME, Convert.ToBase64String(Encoding.UTF8.GetBytes(sValue))) { Path = oContext.Request.ApplicationPath, HttpOnly = true });
                oContext.Response.Redirect(sReturn, false);
            }
            oContext.ApplicationInstance.CompleteRequest();
        }

        /// <summary>A request refused with 401 goes to the sign-in page, as the OpenID Connect middleware's challenge does.</summary>
        private static void Challenge(HttpContextBase oContext)
        {
            if (oContext.Response.StatusCode == 401)
            {
                oContext.Response.ClearContent();
                oContext.Response.Redirect(VirtualPathUtility.AppendTrailingSlash(oContext.Request.ApplicationPath) + SIGN_IN_PAGE + "?ReturnUrl=" + HttpUtility.UrlEncode(oContext.Request.RawUrl), false);
            }
        }
    }
}
