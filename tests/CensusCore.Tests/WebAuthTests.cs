/*
 * Tests the sign-on paths of the classic ASP and ASP.NET pages. VNCenSessCoreMgr turns an access
 * token from cookies or the query string into a CensusSessionCore, or redirects to the sign-on
 * URL. TokenMgr makes minute-based tokens tied to the client address. SignatureManager checks
 * signatures over host, address, application folder, parameters and minute. ASP requests are built
 * from a table of server variables, ASP.NET ones from a worker request that supplies what IIS
 * would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Hosting;
using ASP;
using Xunit;

namespace CensusCore.Tests
{
    /// <summary>Run alone: the token test moves the process's local time zone.</summary>
    [CollectionDefinition("WebAuth", DisableParallelization = true)]
    public class WebAuthCollection
    {
    }

    [Collection("WebAuth")]
    public class WebAuthTests
    {
        private const string AUTH_URL = "https://auth.example/login";

        [Fact]
        public void TokenCookiesGiveASessionWithTheProjectOfThePathKeptInTheAspSession()
        {
            using (var oCensus = new Census())
            {
                var dctServer = ServerVariables(oCensus, "10.0.0.5");
                string sToken = new TokenMgr().Generate(new AspRequest(dctServer));
                var oSession = new AspSession();
                var oResponse = new AspResponse();
                // The third dictionary holds the cookies carrying the user name and the token.
                var oRequest = new AspRequest(dctServer, null, new Dictionary<string, string> { { "UserAccessName", "admin" }, { "UserAccessToken", sToken } });

                // The cookie test passes true as the third argument, and the query-string test
                // passes false.
                CensusSessionCore oCore = new VNCenSessCoreMgr().GetAuthorizedSession(AUTH_URL, "", true, oSession, oResponse, oRequest);

                Assert.Equal("admin", oCore.GetUserName());
                // The project comes from the script path's folder, Assets_Main.
                Assert.Equal("Assets", oCore.CurrentProject.MqProject.Name);
                Assert.Null(oResponse.RedirectedTo);
                // The next request of the same ASP session needs no token.
                Assert.Same(oCore, new VNCenSessCoreMgr().GetAuthorizedSession(AUTH_URL, "", false, oSession, oResponse, new AspRequest(dctServer)));
            }
        }

        [Fact]
        public void QueryStringTokenAuthorizesNoTokenRedirectsAForeignTokenGivesNull()
        {
            using (var oCensus = new Census())
            {
                var dctServer = ServerVariables(oCensus, "10.0.0.5");
                var dctQuery = new Dictionary<string, string> { { "UserAccessName", "admin" }, { "UserAccessToken", new TokenMgr().Generate(new AspRequest(dctServer)) } };
                var oResponse = new AspResponse();

                Assert.Equal("admin", new VNCenSessCoreMgr().GetAuthorizedSession(AUTH_URL, "", false, new AspSession(), oResponse, new AspRequest(dctServer, dctQuery)).GetUserName());

                // With no token the result is null, and the response is redirected to the sign-on
                // URL.
                Assert.Null(new VNCenSessCoreMgr().GetAuthorizedSession(AUTH_URL, "", false, new AspSession(), oResponse, new AspRequest(dctServer)));
                // rd is the page's own URL rebuilt from the server variables, using http because
                // HTTPS is off. It is encoded whole, so the %2F already in the query becomes
                // %252F.
                Assert.Equal(AUTH_URL + "?rd=http%3A%2F%2Fcensus.example%3A8080%2Fcensus%2FAssets_Main%2FHTML%2Fcensusmain.asp%3FView%3DAssets%252FMain", oResponse.RedirectedTo);

                Assert.Null(new VNCenSessCoreMgr().GetAuthorizedSession(AUTH_URL, "", false, new AspSession(), new AspResponse(), new AspRequest(ServerVariables(oCensus, "10.0.0.6"), dctQuery)));
            }
        }

        /// <summary>What IIS gives a classic ASP page of the census web view "Assets_Main", with the census folder as the application's folder.</summary>
        private static Dictionary<string, string> ServerVariables(Census oCensus, string sRemoteAddr)
        {
            // REMOTE_ADDR feeds the token, and scheme, name, port, script and query make up the
            // redirect URL.
            return new Dictionary<string, string>
            {
                { "REMOTE_ADDR", sRemoteAddr }, { "APPL_PHYSICAL_PATH", oCensus.Folder }, { "HTTPS", "off" },
                { "SERVER_NAME", "census.example" }, { "SERVER_PORT", "8080" },
                { "SCRIPT_NAME", "/census/Assets_Main/HTML/censusmain.asp" }, { "QUERY_STRING", "View=Assets%2FMain" }
            };
        }

        [Fact]
        public void TokenMatchesA24HourClockAndHoldsFiveMinutes()
        {
            using (new AfternoonTimeZone())
            {
                var oRequest = new AspRequest(new Dictionary<string, string> { { "REMOTE_ADDR", "10.0.0.5" } });
                DateTime dtNow = DateTime.Now;

                // At hour 15 a 24-hour stamp reads 15 where a 12-hour one reads 03, so this
                // equality shows the 24-hour clock is used.
                Assert.Equal(Token("10.0.0.5", dtNow), new TokenMgr().Generate(oRequest));
                Assert.True(TokenMgr.Validate(Token("10.0.0.5", dtNow.AddMinutes(-4)), oRequest));
                // Four minutes old passes and six fails, which puts the limit between them.
                Assert.False(TokenMgr.Validate(Token("10.0.0.5", dtNow.AddMinutes(-6)), oRequest));
                // Twelve hours back from 15:xx is 03:xx of the same day, which would give an
                // identical 12-hour stamp, so its refusal shows the full 24-hour stamp is
                // compared.
                Assert.False(TokenMgr.Validate(Token("10.0.0.5", dtNow.AddHours(-12)), oRequest));
            }
        }

        [Fact]
        public void SignatureHashedOrNotHoldsForItsMinutes()
        {
            HttpRequest oRequest = SignedRequest();
            // The signed text is host, client address, application folder and the parameter,
            // followed by the minute as yyyyMMddHHmm.
            string sSigned = "census.example10.0.0.5/srv/census/admin";

            Assert.True(SignatureManager.VerifySignature(sSigned + DateTime.Now.ToString("yyyyMMddHHmm"), oRequest, false, false, "admin"));
            // With the fourth argument true, the signature is the lower-case hex MD5 of that text.
            Assert.True(SignatureManager.VerifySignature(Md5(sSigned + DateTime.Now.ToString("yyyyMMddHHmm")), oRequest, false, true, "admin"));
            // A stamp two minutes old is refused.
            Assert.False(SignatureManager.VerifySignature(Md5(sSigned + DateTime.Now.AddMinutes(-2).ToString("yyyyMMddHHmm")), oRequest, false, true, "admin"));
        }

        [Fact]
        public void SignatureCoversEachValueOfAnArrayOfParams()
        {
            HttpRequest oRequest = SignedRequest();
            string sSigned = "census.example10.0.0.5/srv/census/adminAssets" + DateTime.Now.ToString("yyyyMMddHHmm");

            // Array values are appended in order: admin, then Assets.
            Assert.True(SignatureManager.VerifySignature(sSigned, oRequest, false, false, new[] { "admin", "Assets" }));
            // Other values no longer match the same signature.
            Assert.False(SignatureManager.VerifySignature(sSigned, oRequest, false, false, new[] { "bob", "Other" }));
        }

        /// <summary>
        /// Lower-case hex of the UTF-8 bytes, the form a hashed signature takes.
        /// </summary>
        private static string Md5(string s)
        {
            var oHash = new StringBuilder();
            foreach (byte b in MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(s)))
            {
                oHash.Append(b.ToString("x2"));
            }
            return oHash.ToString();
        }

        /// <summary>An ASP.NET request from 10.0.0.5 for census.example, of an application in /srv/census/.</summary>
        private static HttpRequest SignedRequest()
        {
            return new HttpContext(new SignedWorkerRequest()).Request;
        }

        /// <summary>Gives the host header, client address and application folder that IIS gives (Mono's SimpleWorkerRequest gives none).</summary>
        private sealed class SignedWorkerRequest : SimpleWorkerRequest
        {
            /// <summary>
            /// Virtual path /census and physical folder /srv/census/; the folder becomes part of
            /// the signed text.
            /// </summary>
            public SignedWorkerRequest() : base("/census", "/srv/census/", "page.aspx", "", new StringWriter())
            {
            }

            public override string GetKnownRequestHeader(int iIndex)
            {
                return iIndex == HeaderHost ? "census.example" : base.GetKnownRequestHeader(iIndex);
            }

            public override string GetRemoteAddress()
            {
                return "10.0.0.5";
            }

            public override string GetServerVariable(string sName)
            {
                // APPL_PHYSICAL_PATH answers with the physical folder given to the constructor.
                return sName == "APPL_PHYSICAL_PATH" ? GetAppPathTranslated() : base.GetServerVariable(sName);
            }
        }

        /// <summary>The token as TokenMgr documents it: MD5 of REMOTE_ADDR and the minute on a 24-hour clock.</summary>
        private static string Token(string sRemoteAddr, DateTime dt)
        {
            var oHash = new StringBuilder();
            // ASCII bytes and upper-case hex, because Generate's result is compared exactly.
            foreach (byte b in MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(sRemoteAddr + dt.ToString("yyyyMMddHHmm"))))
            {
                oHash.Append(b.ToString("X2"));
            }
            return oHash.ToString();
        }

        /// <summary>Sets the local time zone so that the local hour is 15, where a 12-hour clock differs from a 24-hour one.</summary>
        private sealed class AfternoonTimeZone : IDisposable
        {
            private readonly string m_sTZ = Environment.GetEnvironmentVariable("TZ");

            public AfternoonTimeZone()
            {
                // This is the offset that brings UTC to hour 15; for example, UTC 10 needs +5.
                // Above +14 it would pass the largest zone offset, so 24 is taken off. For
                // example, UTC 0 gives 15, then -9, which is hour 15 of the day before.
                int iOffset = 15 - DateTime.UtcNow.Hour;
                if (iOffset > 14)
                {
                    iOffset -= 24;
                }
                // Etc/GMT names carry the opposite sign, so +5 hours is Etc/GMT-5. ClearCachedData
                // makes local time follow the new TZ.
                Environment.SetEnvironmentVariable("TZ", "Etc/GMT" + (iOffset == 0 ? "" : (iOffset > 0 ? "-" : "+") + Math.Abs(iOffset)));
                TimeZoneInfo.ClearCachedData();
            }

            public void Dispose()
            {
                // Restores TZ, removing the variable if it was unset, and clears the cache again.
                Environment.SetEnvironmentVariable("TZ", m_sTZ);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
