/*
 * Tests the web app's Google endpoints against a running app and a Google stub server, both
 * started once by GoogleApp for the whole collection. GoogleApp enlarges the sample data, starts
 * the server, records the server's output lines, and sets GOOGLE_URL before creating the WebApp so
 * the app talks to the stub. Tests call the app over HTTP, read the census with Sql, and wait for
 * the server's log lines with WaitForGoogle. All tests share one census, so a test that changes
 * rule settings resets them, and assets are looked up through AssetID, which syncs devices when
 * they are missing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GSuiteAPI;
using MqCenCore;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceCensusCore.Tests
{
    /// <summary>
    /// xUnit builds one GoogleApp for every test class in the "GoogleApp" collection and runs those
    /// tests one at a time, so each test sees the census changes of the others.
    /// </summary>
    [CollectionDefinition("GoogleApp")]
    public class GoogleAppCollection : ICollectionFixture<GoogleApp>
    {
    }

    /// <summary>
    /// The web app (host/start.sh with GOOGLE_URL) on its census's Google integration, rule 7, and the stand-in Google
    /// server on sample.json plus 150 staff in /Staff/School1 and 150 pupils of the group "Grade 3", so that a user sync
    /// reads more than one page of the OU and of the group.
    /// </summary>
    public sealed class GoogleApp : IDisposable
    {
        /// <summary>
        /// Every line the Google server prints, guarded by a lock because the output event fires on
        /// another thread.
        /// </summary>
        private readonly List<string> m_lstGoogleLines = new List<string>();
        private readonly Process m_oGoogle;
        public readonly WebApp App;

        public GoogleApp()
        {
            int iPort = WebApp.FreePort();
            JObject oData = JObject.Parse(File.ReadAllText(Path.Combine(WebApp.Root, "stubs/GoogleServer/sample.json")));
            // Staff get IDs 300001 to 300150 in /Staff/School1. Pupils get 400001 to 400150 in
            // /Students/Grade3, and each pupil is also added as a member of the sample's second
            // group.
            for (int i = 1; i <= 150; i++)
            {
                ((JArray)oData["users"]).Add(new JObject { ["id"] = (300000 + i).ToString(), ["primaryEmail"] = "staff" + i + "@springfield.example.org",
                    ["name"] = new JObject { ["givenName"] = "Staff", ["familyName"] = "Member " + i }, ["orgUnitPath"] = "/Staff/School1" });
                ((JArray)oData["users"]).Add(new JObject { ["id"] = (400000 + i).ToString(), ["primaryEmail"] = "pupil" + i + "@students.springfield.example.org",
                    ["name"] = new JObject { ["givenName"] = "Pupil", ["familyName"] = "No " + i }, ["orgUnitPath"] = "/Students/Grade3" });
                ((JArray)oData["groups"][1]["members"]).Add(new JObject { ["id"] = (400000 + i).ToString(), ["email"] = "pupil" + i + "@students.springfield.example.org" });
            }
            string sData = Path.GetTempFileName();
            File.WriteAllText(sData, oData.ToString());
            string sExe = Path.Combine(WebApp.Root, "stubs/GoogleServer/bin/Debug/GoogleServer.exe");
            m_oGoogle = Process.Start(new ProcessStartInfo("mono", sExe + " " + iPort + " " + sData) { UseShellExecute = false, RedirectStandardOutput = true });
            // At the end of the output the event delivers a null line, which WaitForGoogle skips.
            m_oGoogle.OutputDataReceived += (s, e) => { lock (m_lstGoogleLines) m_lstGoogleLines.Add(e.Data); };
            m_oGoogle.BeginOutputReadLine();
            try
            {
                // GOOGLE_URL must be set before the WebApp is built so the app starts with it. If
                // either step fails, the server is killed here, because Dispose never runs for a
                // fixture whose constructor threw.
                WaitForGoogle("listening");
                Environment.SetEnvironmentVariable("GOOGLE_URL", "http://127.0.0.1:" + iPort + "/");
                App = new WebApp();
            }
            catch
            {
                m_oGoogle.Kill();
                throw;
            }
        }

        /// <summary>Waits up to 20 s for the Google server to print a line with the text; true when it did.</summary>
        public bool WaitForGoogle(string sText)
        {
            // 200 checks 100 ms apart give the 20 s limit. The list is never cleared, so a line
            // printed earlier in the run also counts.
            for (int i = 0; i < 200; i++)
            {
                lock (m_lstGoogleLines)
                {
                    if (m_lstGoogleLines.Any(l => l != null && l.Contains(sText)))
                    {
                        return true;
                    }
                }
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>The census's assets that the integration imported, by their Google device ID.</summary>
        public int AssetID(string sDeviceID)
        {
            // A device sync of rule 7 runs only when the device is not yet in Project_2. If the
            // row is still missing, Convert.ToInt32 turns its null into 0.
            if (App.Sql("Project_2", "SELECT nID FROM tblDts WHERE ExternalID = ?", sDeviceID) == null)
            {
                App.NewClient().Get("GSuite/SyncDevices/7");
            }
            return Convert.ToInt32(App.Sql("Project_2", "SELECT nID FROM tblDts WHERE ExternalID = ?", sDeviceID));
        }

        public void Dispose()
        {
            // The app is disposed first, then the server it talks to.
            App.Dispose();
            m_oGoogle.Kill();
        }
    }

    /// <summary>One test per Google job, against the running app and the stand-in Google server (and J12 in-process).</summary>
    [Collection("GoogleApp")]
    public class GoogleTests
    {
        /// <summary>
        /// Google device IDs from the sample data; Lost is the same device that GoogleImportTests
        /// checks.
        /// </summary>
        private const string Staff = "c36848d6-da85-4f56-9d77-272a11b57eed", School1 = "5b1f0c2e-7a44-4d1b-9a0e-2f6c9e3b8d11", Lost = "9d0e4a77-3c21-4f8e-8b65-0a1c2d3e4f50";
        private readonly GoogleApp m_oGoogle;
        private readonly WebApp m_oApp;

        public GoogleTests(GoogleApp oGoogle)
        {
            m_oGoogle = oGoogle;
            m_oApp = oGoogle.App;
        }

        [Fact]
        public void SyncUsers_ImportsTheUsersOfTheMappedOU_AndTheMembersOfTheMappedGroup_OverTwoPagesEach()
        {
            Assert.Equal("{\"Result\":true,\"Redirect\":\"\",\"Message\":null}", m_oApp.NewClient().Get("GSuite/SyncUsers/7"));

            Assert.Equal(150L, m_oApp.Sql("Project_3", "SELECT COUNT(*) FROM tblDts WHERE Email LIKE 'staff%' AND Groups = 'Teachers'"));
            Assert.Equal(150L, m_oApp.Sql("Project_3", "SELECT COUNT(*) FROM tblDts WHERE Email LIKE 'pupil%' AND Groups = 'Students'"));
            Assert.Equal("Ann Smith|Students;Teachers", m_oApp.Sql("Project_3", "SELECT tTitle || '|' || Groups FROM tblDts WHERE ExternalID = '100001'"));
            Assert.Equal("Jane Doe|Students", m_oApp.Sql("Project_3", "SELECT tTitle || '|' || Groups FROM tblDts WHERE Email = 'jdoe@students.springfield.example.org'"));
            Assert.Equal(0L, m_oApp.Sql("Project_3", "SELECT COUNT(*) FROM tblDts WHERE Email LIKE 'cold@%'"));
            // Rule 7's totals: 304 processed and 303 added, counts that include the 300 users the
            // fixture adds.
            Assert.Equal("304|303", m_oApp.Sql("Project_1", "SELECT Total_Processed || '|' || Total_Added FROM tblDts WHERE nID = 7"));
            // A MaximumItems of 100 limits the next sync to 100 items. The cap is cleared before
            // the assertion, so a failure cannot leave it set for the other tests in the
            // collection.
            m_oApp.Sql("Project_1", "UPDATE tblDts SET MaximumItems = 100 WHERE nID = 7");
            m_oApp.NewClient().Get("GSuite/SyncUsers/7");
            m_oApp.Sql("Project_1", "UPDATE tblDts SET MaximumItems = NULL WHERE nID = 7");
            Assert.Equal("100", Convert.ToString(m_oApp.Sql("Project_1", "SELECT Total_Processed FROM tblDts WHERE nID = 7")));
        }

        [Fact]
        public void SyncDevices_ImportsTheOUsChromebooks_ThenALocalOUChangeAndAnUpdateGoToGoogle()
        {
            m_oApp.NewClient().Get("GSuite/SyncDevices/7");
            Assert.Equal(3L, m_oApp.Sql("Project_2", "SELECT COUNT(*) FROM tblDts WHERE IntegrationSource = 7"));
            // The sync fills the OU choices of field 71 in Project_2, and they include
            // /Students/Grade3.
            Assert.Contains("6|/Students/Grade3", (string)m_oApp.Sql("Project_2", "SELECT tChoices FROM tblFields WHERE nID = 71"));

            int iAsset = m_oGoogle.AssetID(School1);
            // After the local OU and Notes change, UpdateDevicesInGoogle sends the move.
            // UpdateDevice then posts the asset's ID with its Google ID to send the notes. The
            // server confirms each step with a line it prints.
            m_oApp.Sql("Project_2", "UPDATE tblDts SET Organizational_Unit = '/Staff/School1/School1 Staff', Notes = 'Cart 2' WHERE nID = ?", iAsset);
            m_oApp.NewClient().Get("GSuite/UpdateDevicesInGoogle/7");
            Assert.True(m_oGoogle.WaitForGoogle("device " + School1 + " moved to /Staff/School1/School1 Staff"));
            string sAnswer = m_oApp.NewClient().Post("GSuite/UpdateDevice", "{\"ID\":" + iAsset + ",\"ExternalID\":\"" + School1 + "\"}");
            Assert.Contains("\"Result\":true", sAnswer);
            Assert.True(m_oGoogle.WaitForGoogle("device " + School1 + " notes = Cart 2"));
        }

        [Fact]
        public void ExecutePendingActions_SendsTheQueuedActions_ClearsThem_AndWritesTheActivityLog()
        {
            int iDisable = m_oGoogle.AssetID(Staff), iReboot = m_oGoogle.AssetID(Lost);
            // One statement queues a different action on each of the two assets; iDisable is bound
            // twice, once for the CASE and once in the IN list.
            m_oApp.Sql("Project_2", "UPDATE tblDts SET ToDoActions = CASE nID WHEN ? THEN 'disable' ELSE '8' END WHERE nID IN (?, ?)", iDisable, iDisable, iReboot);

            m_oApp.NewClient().Get("GSuite/ExecutePendingActions");

            Assert.True(m_oGoogle.WaitForGoogle("device " + Staff + " disable: status DISABLED"));
            Assert.True(m_oGoogle.WaitForGoogle("device " + Lost + " command REBOOT issued"));
            // Every queued action is cleared once sent, and each asset's ActivityLog starts with
            // that action's outcome.
            Assert.Equal(0L, m_oApp.Sql("Project_2", "SELECT COUNT(*) FROM tblDts WHERE ToDoActions IS NOT NULL"));
            Assert.StartsWith("The action Disable was executed successfully on ", (string)m_oApp.Sql("Project_2", "SELECT ActivityLog FROM tblDts WHERE nID = ?", iDisable));
            Assert.StartsWith("The action Reboot was executed successfully on ", (string)m_oApp.Sql("Project_2", "SELECT ActivityLog FROM tblDts WHERE nID = ?", iReboot));
            m_oApp.Sql("Project_2", "UPDATE tblDts SET ToDoActions = CASE nID WHEN ? THEN 'Enable' ELSE 'Shutdown' END WHERE nID IN (?, ?)", iDisable, iDisable, iReboot);
            m_oApp.NewClient().Get("GSuite/ExecutePendingActions");
            Assert.Equal(0L, m_oApp.Sql("Project_2", "SELECT COUNT(*) FROM tblDts WHERE ToDoActions IS NOT NULL"));
            // The second round appends to the log: the pattern needs the Disable entry, a newline,
            // and then the Enable entry.
            Assert.Matches("^The action Disable was executed .*\n.*The action Enable was executed ", (string)m_oApp.Sql("Project_2", "SELECT ActivityLog FROM tblDts WHERE nID = ?", iDisable));
        }

        [Fact]
        public void Authorize_OpensWithTheStoredToken_AndWithoutOneSendsToGooglesAuthorizeUrl()
        {
            // INSERT OR IGNORE keeps this from failing when rule 8 already exists in the shared
            // census.
            m_oApp.Sql("Project_1", "INSERT OR IGNORE INTO tblDts (nID, tTitle, SourceSystem, EntityType, Enabled, ClientID, SecretKey, TenantID) VALUES (8, 'New tenant', 3, 1, 1, 'client-8', 's8', 'my_customer')");
            WebApp.Client oClient = m_oApp.NewClient();

            // Rule 7 has a stored token, so authorizing succeeds with no redirect.
            Assert.Equal("{\"Result\":true,\"Redirect\":\"\",\"Message\":null}", oClient.Get("GSuite/Authorize/7"));
            oClient.Get("GSuite/Authorize/8");
            // Rule 8 has no token, so the app redirects to Google's authorize URL. The URL carries
            // offline access, the rule's client ID, a callback to AuthCallback/IndexAsync/8, and a
            // state that leads back to Authorize/8.
            Assert.Equal(302, oClient.Status);
            Assert.StartsWith("https://accounts.google.com/o/oauth2/v2/auth?access_type=offline&prompt=consent&response_type=code&client_id=client-8&redirect_uri="
                + Uri.EscapeDataString(m_oApp.URL + "AuthCallback/IndexAsync/8") + "&scope=", oClient.Location);
            Assert.Contains("&state=" + Uri.EscapeDataString(m_oApp.URL + "GSuite/Authorize/8"), oClient.Location);
        }

        [Fact]
        public void SignIn_RefusesACredentialThatIsNotAGoogleIdToken()
        {
            WebApp.Client oClient = m_oApp.NewClient();

            oClient.Post("GSuite/SignIn?credential=eyQaoUjfSbNXDvK3KjS7.e30.c2ln", "{}");

            // The credential passed in the query is refused with 403.
            Assert.Equal(403, oClient.Status);
        }

        [Fact]
        public void UploadFile_PutsTheFileInTheFolder_AndDownloadFilesListsIt()
        {
            string sFile = Path.Combine(m_oApp.Folder, "assets-export.csv");
            // The content is 20 bytes: 12 for "asset,serial", 6 for "1,SN-1" and two newlines. The
            // server's upload line must report this size.
            File.WriteAllText(sFile, "asset,serial\n1,SN-1\n");

            m_oApp.NewClient().Get("GSuite/UploadFile/7?path=" + Uri.EscapeDataString(sFile) + "&folder=1Fq3xCensusExports");
            Assert.True(m_oGoogle.WaitForGoogle("file assets-export.csv (20 bytes) uploaded as "));
            // Listing the files writes them to the app's event log, where the folder and the
            // uploaded file are then looked for.
            m_oApp.NewClient().Get("GSuite/DownloadFiles/7");

            string sLog = File.ReadAllText(Path.Combine(m_oApp.Folder, "run/site/connect/App_Data/MqEventLog.log"));
            Assert.Matches("Files:Census exports 1Fq3xCensusExports.*assets-export.csv ", sLog);
        }

        [Fact]
        public void ExecuteForIntegrations_RunsTheMethodOnceForEachGoogleIntegration()
        {
            var oSession = new MqCensusSessionCore();
            // A separate session on the app's census, opened in-process so the static GSuiteClient
            // methods can be called directly.
            Assert.True(oSession.OpenTrustedSession("service", Path.Combine(m_oApp.Folder, "run/CenInfoSession.xml"), ""));
            TextWriter oConsole = Console.Out;
            var oOut = new StringWriter();
            Console.SetOut(oOut);
            try
            {
                // Each integration's run prints one "Initializing Authentication" line, so the
                // line count must equal the number of Google integration IDs.
                GSuiteClient.ExecuteForIntegrations(oSession, c => c.ConfigureAuthentication());
                GSuiteClient.ExecuteForIntegrations(oSession, c => c.LostOU(null));
            }
            finally
            {
                Console.SetOut(oConsole);
            }

            Assert.Equal(oSession.ConfigurationItems.GetGoogleIntegrationIDs().Length, oOut.ToString().Split('\n').Count(l => l.Contains("Initializing Authentication in VIZOR via Google")));
            // After ConfigureAuthentication, the global client ID variable holds the expected
            // client ID.
            Assert.Equal("google-client-1.apps.googleusercontent.com", GlobalVariables.Get(GSuiteClient.GLOBAL_GOOGLE_CLIENTID));
            // "Object reference" is the start of a NullReferenceException message; its absence
            // shows no such error was printed, including by LostOU(null).
            Assert.DoesNotContain("Object reference", oOut.ToString());
            oSession.CloseSession();
        }
    }
}
