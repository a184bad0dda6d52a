/*
 * Starts the web app once for the WebApp test collection and gives tests ways to reach it. The
 * constructor makes a census in a fresh temp folder and starts the host through shell scripts.
 * Dispose stops the host and deletes the folder, and xUnit calls it once after the collection
 * ends. Tests send HTTP requests through Client, which keeps a cookie jar, and read or change data
 * through Sql, which opens the census's SQLite files directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Mono.Data.Sqlite;
using Xunit;

namespace ServiceCensusCore.Tests
{
    /// <summary>
    /// The collection fixture gives every class marked [Collection("WebApp")] one shared instance,
    /// and xUnit runs the tests of one collection one after another, not in parallel.
    /// </summary>
    [CollectionDefinition("WebApp")]
    public class WebAppCollection : ICollectionFixture<WebApp>
    {
    }

    /// <summary>
    /// The web app served by ServiceCensusCore/host/start.sh (nginx + fastcgi-mono-server4) on free ports, on a census
    /// made by host/make-census.sh; stopped by host/stop.sh.
    /// </summary>
    public sealed class WebApp : IDisposable
    {
        /// <summary>
        /// Four levels up from the test binaries' folder is the root that holds ServiceCensusCore
        /// and stubs.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// A hyphen-free GUID gives each fixture its own folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "webapp-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort();

        public WebApp()
        {
            Run("make-census.sh", Census + " " + Port);
            // Only a failing start.sh leads to Dispose, which stops the partly started host and
            // deletes the folder before rethrowing. A constructor that throws hands no instance to
            // anyone who could dispose it.
            try
            {
                Run("start.sh", Path.Combine(Folder, "run") + " " + Port + " " + Census);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public string Census
        {
            get { return Path.Combine(Folder, "census"); }
        }

        public string URL
        {
            // All app routes sit under /connect/, and Client resolves relative paths against this
            // URL.
            get { return "http://127.0.0.1:" + Port + "/connect/"; }
        }

        /// <summary>A client with the product's logon cookies of the user (a token for 127.0.0.1 now), if one is given.</summary>
        public Client NewClient(string sProductUser = null)
        {
            var oClient = new Client(this);
            if (sProductUser != null)
            {
                string sToken = string.Concat(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("127.0.0.1" + DateTime.Now.ToString("yyyyMMddHHmm"))).Select(b => b.ToString("X2")));
                oClient.Cookies.Add(new Cookie("UserAccessName", sProductUser, "/connect", "127.0.0.1"));
                oClient.Cookies.Add(new Cookie("UserAccessToken", sToken, "/connect", "127.0.0.1"));
            }
            return oClient;
        }

        /// <summary>Runs SQL on a store of the census (Licenses, Users, CensusWeb or Project_N); the first value of the first row.</summary>
        public object Sql(string sStore, string sSQL, params object[] aValues)
        {
            // Each call opens its own connection to the store's file, so Project_2 maps to
            // census/Project_2.db.
            using (var oConn = new SqliteConnection("Data Source=" + Path.Combine(Census, sStore + ".db")))
            using (var oCmd = new SqliteCommand(sSQL, oConn))
            {
                oConn.Open();
                foreach (object oValue in aValues)
                {
                    // Values bind to the ? placeholders by position, in order.
                    oCmd.Parameters.Add(new SqliteParameter { Value = oValue });
                }
                // For SQLite, COUNT comes back as a long, hence the 4L and 2L in the tests. A
                // query with no row, and an UPDATE or INSERT, give null.
                return oCmd.ExecuteScalar();
            }
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick a free loopback port. The listener is stopped at once so
            // the caller can bind that port.
            var oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            int iPort = ((IPEndPoint)oListener.LocalEndpoint).Port;
            oListener.Stop();
            return iPort;
        }

        public void Dispose()
        {
            // stop.sh gets the same run folder that start.sh was given.
            Run("stop.sh", Path.Combine(Folder, "run"));
            Directory.Delete(Folder, true);
        }

        private void Run(string sScript, string sArgs)
        {
            var oInfo = new ProcessStartInfo("bash", Path.Combine(Root, "ServiceCensusCore/host", sScript) + " " + sArgs) { UseShellExecute = false, RedirectStandardOutput = true };
            // Each script run gets a newly picked free port in FCGI_PORT.
            oInfo.EnvironmentVariables["FCGI_PORT"] = FreePort().ToString();
            using (Process oScript = Process.Start(oInfo))
            {
                // The output is read to the end before WaitForExit, so a full pipe cannot stall
                // the script. The same text goes into the failure message.
                string sOutput = oScript.StandardOutput.ReadToEnd();
                oScript.WaitForExit();
                Assert.True(oScript.ExitCode == 0, sScript + " failed: " + sOutput);
            }
        }

        /// <summary>Requests to the app with a cookie jar; redirects are not followed.</summary>
        public class Client
        {
            private readonly WebApp m_oApp;
            public readonly CookieContainer Cookies = new CookieContainer();

            internal Client(WebApp oApp)
            {
                m_oApp = oApp;
            }

            public int Status { get; private set; }
            public string Location { get; private set; }

            /// <summary>Signs in at the stand-in Azure AD sign-in page.</summary>
            public Client SignIn(string sUser, string sName = null)
            {
                // Sign-in is a GET on signin-oidc with the upn and an optional display name. The
                // cookies it sets stay in the jar for later calls.
                Get("signin-oidc?upn=" + Uri.EscapeDataString(sUser) + (sName == null ? "" : "&name=" + Uri.EscapeDataString(sName)));
                return this;
            }

            public string Get(string sPath)
            {
                return Send(sPath, null);
            }

            public string Post(string sPath, string sJson)
            {
                return Send(sPath, sJson);
            }

            private string Send(string sPath, string sJson)
            {
                // Paths starting with http are used as full URLs, and any other path is taken as
                // relative to /connect/.
                var oRequest = (HttpWebRequest)WebRequest.Create(sPath.StartsWith("http") ? sPath : m_oApp.URL + sPath);
                oRequest.CookieContainer = Cookies;
                // Redirects are not followed, so tests can check the Status and Location of the
                // redirect response itself.
                oRequest.AllowAutoRedirect = false;
                if (sJson != null)
                {
                    // A non-null body makes the request a JSON POST, and Get passes null.
                    oRequest.Method = "POST";
                    oRequest.ContentType = "application/json";
                    byte[] abBody = Encoding.UTF8.GetBytes(sJson);
                    using (Stream oBody = oRequest.GetRequestStream())
                    {
                        oBody.Write(abBody, 0, abBody.Length);
                    }
                }
                HttpWebResponse oResponse;
                try
                {
                    oResponse = (HttpWebResponse)oRequest.GetResponse();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    oResponse = (HttpWebResponse)ex.Response;
                }
                using (oResponse)
                using (var oReader = new StreamReader(oResponse.GetResponseStream()))
                {
                    // Status and Location are overwritten on each request, and Location is null
                    // when the header is absent.
                    Status = (int)oResponse.StatusCode;
                    Location = oResponse.Headers["Location"];
                    return oReader.ReadToEnd();
                }
            }
        }
    }
}
