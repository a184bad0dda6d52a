/*
 * Checks the MSAuth endpoints of the running app, and runs ListGrid inside the test process on the
 * same census files. The constructor receives the WebApp fixture, which the whole "WebApp"
 * collection shares. Changes one test makes to the databases stay visible to later tests, so these
 * tests rely only on the census's seeded records. HTTP calls go through WebApp.Client, which keeps
 * cookies and does not follow redirects, so each redirect is checked through Location.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MqCenCore;
using Xunit;

namespace ServiceCensusCore.Tests
{
    /// <summary>MSAuth against the running app (the Graph sync against the stand-in Graph server), and ListGrid in-process.</summary>
    [Collection("WebApp")]
    public class MSAuthAndGridTests
    {
        private readonly WebApp m_oApp;

        public MSAuthAndGridTests(WebApp oApp)
        {
            m_oApp = oApp;
        }

        [Fact]
        public void SignInBridge_SendsTheSignedInCensusUserToTheProductsLogon_AndLogOutSignsOut()
        {
            WebApp.Client oAnn = m_oApp.NewClient();
            string sDefault = "http://127.0.0.1:" + m_oApp.Port + "/";

            // A client without cookies sees sign-in enabled but not yet authenticated. Both
            // answers are joined so that one assertion checks both.
            Assert.Equal("True|False", oAnn.Get("MSAuth/IsEnabled") + "|" + oAnn.Get("MSAuth/IsAuthenticated"));
            oAnn.Get("MSAuth/GetIdentity");
            // GetIdentity without a sign-in redirects to signin-oidc and passes the requested
            // action as ReturnUrl, with each slash encoded as %2f.
            Assert.Equal("/connect/signin-oidc?ReturnUrl=%2fconnect%2fMSAuth%2fGetIdentity", oAnn.Location);
            oAnn.SignIn("ann@example.org", "Ann Lee").Get("MSAuth/GetIdentity");
            // After sign-in, GetIdentity sends the user to the product's root with
            // UserAccessName=ann and a token. The token varies, so only the prefix is compared.
            Assert.StartsWith(sDefault + "?UserAccessName=ann&UserAccessToken=", oAnn.Location);
            Assert.Equal("True|ann@example.org", oAnn.Get("MSAuth/IsAuthenticated") + "|" + oAnn.Get("MSAuth/GetUser"));
            oAnn.Get("MSAuth/LogOut");
            Assert.Equal("False", oAnn.Get("MSAuth/IsAuthenticated"));
            // A signed-in address other than the census user's is sent to the bare default URL,
            // with no logon query.
            WebApp.Client oStranger = m_oApp.NewClient().SignIn("nobody@example.org");
            oStranger.Get("MSAuth/GetIdentity");
            Assert.Equal(sDefault, oStranger.Location);
        }

        [Fact]
        public void Mail_SendsToTheAuthorizeUrlOfTheMailIntegration_OrToNotEnabled()
        {
            WebApp.Client oClient = m_oApp.NewClient("admin");

            oClient.Get("MSAuth/Mail/6");
            // For integration 6, redirect_uri is the app's own mail_step2 callback, escaped with
            // Uri.EscapeDataString, and the scope list starts with openid, profile and
            // offline_access.
            Assert.StartsWith("https://login.microsoftonline.com/contoso.example/oauth2/v2.0//authorize?client_id=mail-client-1&redirect_uri="
                + Uri.EscapeDataString(m_oApp.URL + "MSAuth/mail_step2/") + "&response_type=code&scope=openid%20profile%20offline_access%20", oClient.Location);
            // The state is the integration ID, a dot and 32 lowercase hex characters, and it ends
            // the URL.
            Assert.Matches("&state=6\\.[0-9a-f]{32}$", oClient.Location);
            // Other integration IDs, and a step-2 callback whose state has no part after the dot,
            // all land on the not-enabled page.
            foreach (string sAction in new[] { "MSAuth/Mail/1", "MSAuth/Mail/99", "MSAuth/Mail_step2?state=6" })
            {
                oClient.Get(sAction);
                Assert.Equal("/connect/AzureAD/NotEnabled.htm", oClient.Location);
            }
            Assert.Contains("not enabled", oClient.Get("AzureAD/NotEnabled.htm"));
            // Without the product's logon cookies, even integration 6 is refused.
            WebApp.Client oNoLogon = m_oApp.NewClient();
            oNoLogon.Get("MSAuth/Mail/6");
            Assert.Equal("/connect/AzureAD/NotEnabled.htm", oNoLogon.Location);
        }

        [Fact]
        public void Sync_RunsTheGraphImport_AndSyncAllAnswersItsResult()
        {
            int iPort = WebApp.FreePort();
            string sExe = Path.Combine(WebApp.Root, "stubs/GraphServer/bin/Debug/GraphServer.exe");
            // Runs the Graph server under mono on a port of its own, with the sample JSON as its
            // data.
            using (Process oGraph = Process.Start(new ProcessStartInfo("mono", sExe + " " + iPort + " " + Path.Combine(WebApp.Root, "stubs/GraphServer/sample.json")) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Blocks until the server writes its first line, so the app is pointed at it and
                // synced only after that.
                oGraph.StandardOutput.ReadLine();
                // Record 5 of Project_1 gets this server's /v1.0 base as its ServiceURL.
                m_oApp.Sql("Project_1", "UPDATE tblDts SET ServiceURL = ? WHERE nID = 5", "http://127.0.0.1:" + iPort + "/v1.0");
                WebApp.Client oClient = m_oApp.NewClient();

                Assert.Equal("{\"Result\":true,\"Redirect\":\"/\",\"Message\":\"Sync Done\"}", oClient.Get("MSAuth/Sync"));
                // The import leaves four records in Project_3 whose Email is under the sample's
                // domain.
                Assert.Equal(4L, m_oApp.Sql("Project_3", "SELECT COUNT(*) FROM tblDts WHERE Email LIKE '%@%springfield.example.org'"));
                Assert.Equal("{\"Result\":true,\"Redirect\":\"/\",\"Message\":\"Sync Done\"}", oClient.Get("MSAuth/SyncAll"));
                Assert.Equal(200, oClient.Status);
                // Disposing a Process object does not end the process, so the server is killed
                // explicitly.
                oGraph.Kill();
            }
        }

        [Fact]
        public void ListGrid_GivesTheGridXmlOfAStoredList()
        {
            var oSession = new MqCensusSessionCore();
            // Opens the census session file straight from the fixture's folder, without going
            // through HTTP.
            Assert.True(oSession.OpenTrustedSession("service", Path.Combine(m_oApp.Census, "CenInfoSession.xml"), "<trusted-session-key>"));
            VNProject oAssets = oSession.OpenProject(VNProject.ProjTemplate.Assets);

            // With AddRecordURL set, the grid gets a LINK column holding each record's URL.
            XElement oGrid = XElement.Parse(new ListGrid(oAssets).GetXMLList(new DataListInfo(oAssets, 1, 0, 0) { AddRecordURL = true }));
            // The session is closed before the asserts, so it is closed even if one of them fails.
            oSession.CloseSession();

            Assert.Equal("RECID,ID,Name,Serial Number,Asset Tag,Type,Asset Class,LINK", string.Join(",", oGrid.Element("head").Elements("column").Select(c => c.Value)));
            XElement oRow = oGrid.Elements("row").Single(r => (string)r.Attribute("id") == "4");
            // Row 4 has RECID and ID both 4, Type and Asset Class as raw numbers (101 and 1), and
            // a LINK of the form root/Assets_Main/1/4.
            Assert.Equal("4|4|Tablet 4|SN-4|TAG-4|101|1|http://127.0.0.1:" + m_oApp.Port + "/Assets_Main/1/4", string.Join("|", oRow.Elements("cell").Select(c => c.Value)));
        }
    }
}
