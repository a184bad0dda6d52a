/*
 * Gives each test its own census folder in the temp directory, made by the constructor and deleted
 * with everything in it by Dispose. Open logs into that folder's session file, and WebRequest
 * fakes an ASP.NET request whose site root is the folder's web subdirectory. Dispose also clears
 * HttpContext.Current, so a faked request does not outlive its test.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using CensusCore;
using CensusExample;

namespace CensusCore.Tests
{
    /// <summary>A census folder of its own for one test: user "admin" (password "secret") and project "Assets".</summary>
    public sealed class Census : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps tests that run side by side from sharing a folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "census-" + Guid.NewGuid().ToString("N"));
        public readonly string SessionFile;

        public Census()
        {
            SessionFile = CensusFolder.Create(Folder, "admin", "secret", "Assets");
        }

        /// <summary>A stateless session opened as the ASP.NET pages open one.</summary>
        public CensusSessionCore Open(string sUser = "admin", string sPassword = "secret")
        {
            var oSession = new CensusSessionCore();
            oSession.OpenSession(sUser, sPassword, SessionFile, null, Stateless: true);
            return oSession;
        }

        /// <summary>Makes HttpContext.Current a request for /connect/api/page under the folder web/, with an ASP.NET session.</summary>
        public HttpContext WebRequest()
        {
            string sSite = Path.Combine(Folder, "web");
            Directory.CreateDirectory(Path.Combine(sSite, "api"));
            // HttpRuntime looks up the application's physical and virtual paths in these AppDomain
            // entries when no host has set them.
            AppDomain.CurrentDomain.SetData(".appPath", sSite + "/");
            AppDomain.CurrentDomain.SetData(".appVPath", "/connect");
            var oContext = new HttpContext(new SiteWorkerRequest(sSite));
            // The session has id "test" and a 20-minute timeout, and is marked new and writable.
            SessionStateUtility.AddHttpSessionStateToContext(oContext, new HttpSessionStateContainer("test", new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = oContext;
            return oContext;
        }

        public void Dispose()
        {
            // This is cleared before the folder goes, so a later test never sees this request.
            HttpContext.Current = null;
            Directory.Delete(Folder, true);
        }

        private sealed class SiteWorkerRequest : SimpleWorkerRequest
        {
            private readonly string m_sSite;

            /// <summary>
            /// The page's output goes to a StringWriter that nothing reads.
            /// </summary>
            public SiteWorkerRequest(string sSite) : base("/connect", sSite + "/", "api/page", "", new StringWriter())
            {
                m_sSite = sSite;
            }

            public override string GetUriPath()
            {
                return "/connect/api/page";
            }

            public override string MapPath(string sVirtualPath)
            {
                // For example, "/connect/api/x" loses "/connect" and its leading slash, giving
                // web/api/x under the folder.
                return Path.Combine(m_sSite, sVirtualPath.Substring("/connect".Length).TrimStart('/'));
            }
        }
    }
}
