// Stand-in for Katana's Microsoft.Owin / Microsoft.Owin.Security / Microsoft.Owin.Host.SystemWeb: the OWIN context of an
// ASP.NET request (its cookies, its signed-in user, signing out) as the web app reads it.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Web;
using Microsoft.Owin.Host.SystemWeb;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    /// <summary>
    /// Every GetOwinContext call builds a new wrapper that reads cookies and User straight from the
    /// ASP.NET HttpContext, whereas Katana returns the one OWIN context stored for the request and
    /// throws when none was set up.
    /// </summary>
    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IAuthenticationManager Authentication { get; }
    }

    public interface IOwinRequest
    {
        RequestCookieCollection Cookies { get; }
    }

    /// <summary>The request's cookies by name.</summary>
    public class RequestCookieCollection : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly HttpCookieCollection m_oCookies;

        internal RequestCookieCollection(HttpCookieCollection oCookies)
        {
            m_oCookies = oCookies;
        }

        /// <summary>The cookie's value, or null.</summary>
        public string this[string sKey]
        {
            get { return m_oCookies[sKey] == null ? null : m_oCookies[sKey].Value; }
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return m_oCookies.AllKeys.Select(k => new KeyValuePair<string, string>(k, this[k])).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    internal class OwinContext : IOwinContext, IOwinRequest, IAuthenticationManager
    {
        private readonly HttpContextBase m_oContext;

        public OwinContext(HttpContextBase oContext)
        {
            m_oContext = oContext;
        }

        public IOwinRequest Request
        {
            get { return this; }
        }

        public IAuthenticationManager Authentication
        {
            get { return this; }
        }

        public RequestCookieCollection Cookies
        {
            get { return new RequestCookieCollection(m_oContext.Request.Cookies); }
        }

        public ClaimsPrincipal User
        {
            get { return m_oContext.User as ClaimsPrincipal; }
        }

        public IEnumerable<AuthenticationDescription> GetAuthenticationTypes()
        {
            // This is a fixed list of two types, whereas Katana lists the authentication
            // middlewares that the app has registered.
            return new[] { OwinHttpModule.COOKIES, OwinHttpModule.OPEN_ID_CONNECT }.Select(t => new AuthenticationDescription { AuthenticationType = t });
        }

        /// <summary>Signing out of the cookie type drops the sign-in cookie; the OpenID Connect type keeps nothing here.</summary>
        public void SignOut(params string[] aAuthenticationTypes)
        {
            if (aAuthenticationTypes.Contains(OwinHttpModule.COOKIES))
            {
                OwinHttpModule.DropCookie(m_oContext);
            }
        }
    }
}

namespace Microsoft.Owin.Security
{
    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; }
        IEnumerable<AuthenticationDescription> GetAuthenticationTypes();
        void SignOut(params string[] authenticationTypes);
    }

    public class AuthenticationDescription
    {
        public string AuthenticationType { get; set; }
    }
}

namespace System.Web
{
    public static class HttpContextBaseExtensions
    {
        public static Microsoft.Owin.IOwinContext GetOwinContext(this HttpContextBase context)
        {
            return new Microsoft.Owin.OwinContext(context);
        }
    }

    public static class HttpRequestExtensions
    {
        public static Microsoft.Owin.IOwinContext GetOwinContext(this HttpRequestBase request)
        {
            return new Microsoft.Owin.OwinContext(request.RequestContext.HttpContext);
        }
    }
}
