/*
 * Runs GoogleAssetImporter against a StandInServer that serves sample Google directory data,
 * through a DirectoryService subclass aimed at that server. The test adds Google rule 6, filtered
 * to the /Staff unit, to the census. It imports the rule's devices into Project_2, then imports
 * again to check that the second pass updates rather than adds.
 */
using System.IO;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using MqCenCore;
using Xunit;

namespace RecordImporter.Tests
{
    public class GoogleImportTests
    {
        [Fact]
        public void GoogleAssetImporter_ImportsTheChromebooksOfAnOUAndItsChildren_ThenUpdates()
        {
            using (var census = new ImportCensus())
            using (var google = new StandInServer("GoogleServer", Path.Combine(ImportCensus.Root, "stubs/GoogleServer/sample.json")))
            {
                // Source_Filter_1 holds /Staff, and the imported device below sits in
                // /Staff/School1/School1 Lost, a unit under it.
                census.Sql("Project_1", "INSERT INTO tblDts (nID, tTitle, SourceSystem, EntityType, Enabled, Interval, TenantID, Source_Filter_1) VALUES (6, 'Chromebooks', 3, 0, 1, 60, 'my_customer', '/Staff')");
                // The rule's field map takes the device's Model and AnnotatedAssetId, which the
                // assertion below expects as the asset's title and tag.
                census.Sql("Licenses", "INSERT INTO tblFieldMap_ImpRule (nID, nFieldID, tExternalFieldName) VALUES (6, 2, 'Model'), (6, 4, 'AnnotatedAssetId')");
                // The client takes its base address from google.URL instead of the public API
                // host, so every request it builds goes to the local server.
                var directory = new LocalDirectoryService(google.URL + "/", new BaseClientService.Initializer { HttpClientInitializer = GoogleCredential.FromAccessToken("ya29.stand-in-access-token") });
                ImportRule rule = ImportRuleCollection.Get(6, census.Session);

                new GoogleAssetImporter(directory, census.Session, rule).Import(new ImportProcessParameters());

                Assert.Equal(3L, census.Sql("Project_2", "SELECT COUNT(*) FROM tblDts WHERE IntegrationSource = 6"));
                Assert.Equal("HP Chromebook 11 G8 EE|3460|/Staff/School1/School1 Lost", census.Sql("Project_2", "SELECT tTitle || '|' || Asset_Tag || '|' || Organizational_Unit FROM tblDts WHERE ExternalID = '9d0e4a77-3c21-4f8e-8b65-0a1c2d3e4f50'"));
                Assert.Equal(0L, census.Sql("Project_2", "SELECT COUNT(*) FROM tblDts WHERE Serial_Number = 'NXHVQAA0011223'"));

                // A freshly loaded rule drives the second run. The three devices are matched, not
                // added again: Total_Added2 is 0, while 3 are processed and synchronized.
                new GoogleAssetImporter(directory, census.Session, ImportRuleCollection.Get(6, census.Session)).Import(new ImportProcessParameters());

                Assert.Equal(3L, census.Sql("Project_2", "SELECT COUNT(*) FROM tblDts"));
                Assert.Equal("3|0|3", census.Sql("Project_1", "SELECT Total_Processed2 || '|' || Total_Added2 || '|' || Total_Synchronized2 FROM tblDts WHERE nID = 6"));
            }
        }
    

        /// <summary>
        /// The Directory client with the server's URL as its base: the appSettings key GoogleDirectoryBaseUri that tries
        /// set is read once per process, before a test could set it to the port of its own server.
        /// </summary>
        private class LocalDirectoryService : DirectoryService
        {
            /// <summary>
            /// Set once at construction and returned by BaseUri for every request the client
            /// builds.
            /// </summary>
            private readonly string _baseUri;

            public LocalDirectoryService(string baseUri, Initializer initializer) : base(initializer)
            {
                _baseUri = baseUri;
            }

            public override string BaseUri
            {
                get { return _baseUri; }
            }
        }
    }
}
