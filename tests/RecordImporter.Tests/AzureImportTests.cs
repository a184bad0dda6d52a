/*
 * Runs AzureImporter against an ImportCensus and a GraphServer StandInServer that serves a sample
 * JSON file; rule 5 in Project_1 is pointed at it through ServiceURL. The first test calls SyncAll
 * three times with different EntitiesToSynchronize lists and checks users in Project_3, computers
 * in Project_2, user assignments and the totals. The second test stores a token that the server
 * rejects and expects a logged Graph error and no imports. The third test points setting 130 at a
 * local HttpListener and checks the request path, and that Sync still records LastRun when nothing
 * answers.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MqCenCore;
using Xunit;

namespace RecordImporter.Tests
{
    public class AzureImportTests
    {
        private static readonly string GraphSample = Path.Combine(ImportCensus.Root, "stubs/GraphServer/sample.json");

        [Fact]
        public void SyncAll_ImportsTheEntitiesTheRuleNames_GroupUsersThenComputers_ThenUpdates()
        {
            using (var census = new ImportCensus())
            using (var graph = new StandInServer("GraphServer", GraphSample))
            {
                // The Graph server's root plus "/v1.0" becomes the service URL, and only users are
                // synchronized.
                census.Sql("Project_1", "UPDATE tblDts SET ServiceURL = ?, EntitiesToSynchronize = 'Users' WHERE nID = 5", graph.URL + "/v1.0");

                new AzureImporter(census.Session).SyncAll();

                Assert.Equal(4L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts"));
                // A users-only sync creates no computers.
                Assert.Equal(0L, census.Sql("Project_2", "SELECT COUNT(*) FROM tblDts"));
                // A user in two groups gets the group names joined with ";".
                Assert.Equal("Cy Day|cday@springfield.example.org|Teachers;Students", census.Sql("Project_3", "SELECT tTitle || '|' || LogonName || '|' || Groups FROM tblDts WHERE ExternalID = '4782e723-f4f4-4af3-a76e-25e3bab0d896'"));
                Assert.Equal("Students", census.Sql("Project_3", "SELECT Groups FROM tblDts WHERE Email = 'dee.fox@students.springfield.example.org'"));
                Assert.Contains("Synchronizing with Azure group: Former Staff", (string)census.Sql("Project_1", "SELECT Log FROM tblDts WHERE nID = 5"));
                census.Sql("Project_1", "UPDATE tblDts SET EntitiesToSynchronize = 'Computers;EntraComputers' WHERE nID = 5");

                new AzureImporter(census.Session).SyncAll();

                // Every imported computer has AssetType 1 and IntegrationSource 5, the rule's nID.
                Assert.Equal(6L, census.Sql("Project_2", "SELECT COUNT(*) FROM tblDts WHERE AssetType = 1 AND IntegrationSource = 5"));
                object annLaptopUser = census.Sql("Project_2", "SELECT AssignedUser FROM tblDts WHERE Serial_Number = 'PF2ABC01'");
                // AssignedUser holds a Project_3 nID, so it can be looked up there.
                Assert.Equal("Ann Lee", census.Sql("Project_3", "SELECT tTitle FROM tblDts WHERE nID = ?", annLaptopUser));
                // COUNT over a column skips NULLs, so only 3 of the 6 computers have an assigned
                // user.
                Assert.Equal(3L, census.Sql("Project_2", "SELECT COUNT(AssignedUser) FROM tblDts"));
                Assert.Equal("SPR-DT-011|OptiPlex 7010|Library", census.Sql("Project_2", "SELECT tTitle || '|' || tDescription || '|' || Notes FROM tblDts WHERE ExternalID = '5d7e8f90-2222-4000-8000-000000000011'"));
                census.Sql("Project_1", "UPDATE tblDts SET EntitiesToSynchronize = 'Users;Computers;EntraComputers' WHERE nID = 5");

                new AzureImporter(census.Session).SyncAll();

                // Syncing everything again adds no rows.
                Assert.Equal(4L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts"));
                Assert.Equal(6L, census.Sql("Project_2", "SELECT COUNT(*) FROM tblDts"));
                // The totals are processed, added and synchronized for users, then the same three
                // for computers. On this third run that gives 5, 0, 5 and 6, 0, 6.
                Assert.Equal("5|0|5|6|0|6", census.Sql("Project_1", "SELECT Total_Processed || '|' || Total_Added || '|' || Total_Synchronized || '|' || Total_Processed2 || '|' || Total_Added2 || '|' || Total_Synchronized2 FROM tblDts WHERE nID = 5"));
            }
        }

        [Fact]
        public void SyncAll_WithAWrongToken_LogsThe401AndImportsNothing()
        {
            using (var census = new ImportCensus())
            using (var graph = new StandInServer("GraphServer", GraphSample))
            {
                // Configuration holds a token that the Graph server rejects.
                census.Sql("Project_1", "UPDATE tblDts SET ServiceURL = ?, Configuration = 'an-old-token' WHERE nID = 5", graph.URL + "/v1.0");

                new AzureImporter(census.Session).SyncAll();

                Assert.Equal(0L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts"));
                Assert.Equal(0L, census.Sql("Project_2", "SELECT COUNT(*) FROM tblDts"));
                Assert.Contains("The Microsoft Graph request failed: Code: InvalidAuthenticationToken", (string)census.Sql("Project_1", "SELECT Log FROM tblDts WHERE nID = 5"));
            }
        }

        [Fact]
        public void Sync_AsksTheWebAppForEachDueRule_AndGoesOnWhenItDoesNotAnswer()
        {
            using (var census = new ImportCensus())
            {
                // Binds port 0 to get a free port, then releases it for the HttpListener.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                var webApp = new HttpListener();
                webApp.Prefixes.Add("http://127.0.0.1:" + port + "/");
                webApp.Start();
                // Serves exactly one request with an empty response and returns its raw URL;
                // request.Result below blocks until that request arrives.
                Task<string> request = Task.Run(() =>
                {
                    HttpListenerContext context = webApp.GetContext();
                    context.Response.Close();
                    return context.Request.RawUrl;
                });
                // Setting 130 holds the web app's base URL.
                census.Sql("Licenses", "INSERT INTO tblSettings (nID, tValue) VALUES (130, ?)", "http://127.0.0.1:" + port + "/");

                new AzureImporter(census.Session).Sync();

                Assert.Equal("/connect/MSAuth/Sync", request.Result);
                Assert.NotNull(census.Sql("Project_1", "SELECT LastRun FROM tblDts WHERE nID = 5"));
                // With the listener stopped, the next Sync gets no answer; MakeDue makes rule 5
                // due again so Sync tries once more.
                webApp.Stop();
                census.MakeDue(5);

                // Sync must return even though nothing answers.
                new AzureImporter(census.Session).Sync();

                Assert.NotNull(census.Sql("Project_1", "SELECT LastRun FROM tblDts WHERE nID = 5"));
            }
        }
    }
}
