using System.Text;
using MqDBTools404;
using Xunit;

namespace CensusCore.Tests
{
    public class QueryExportTests
    {
        [Fact]
        public void ExporterWritesTheQueryAsAFileAndAsRowsXml()
        {
            using (var oCensus = new Census())
            {
                CensusSessionCore oSession = oCensus.Open();
                ProjectManager oProject = oSession.OpenProject("Assets");
                oProject.ExecuteQuery("INSERT INTO [tblDts] ([nID], [tTitle]) VALUES (?, ?), (?, ?)", cenDataStoreType.cenDat, 1, "Laptop, 14\"", 2, "<Dock>");

                var oExporter = new Exporter();
                oExporter.Init(oProject.MqProject, oSession.CenSessionApp);
                const string SQL = "SELECT [nID], [tTitle] FROM [tblDts] ORDER BY [nID]";

                Assert.Equal("nID,tTitle\r\n1,\"Laptop, 14\"\"\"\r\n2,<Dock>\r\n", Encoding.UTF8.GetString(oExporter.Export(SQL, "CSV")));
                Assert.Empty(oExporter.Export(SQL, "NoSuchFormat"));
                Assert.Equal("<rows><row id=\"1\"><cell>1</cell><cell>Laptop, 14&quot;</cell></row><row id=\"2\"><cell>2</cell><cell>&lt;Dock&gt;</cell></row></rows>", oExporter.ExportXML(SQL, "nID"));
            }
        }

        [Fact]
        public void WorkflowGivesTheQueryStringKeysAndModes()
        {
            var oWorkflow = new Workflow();
            Assert.Equal(new[] { "output", "m", "from", "Cond", "Target", "1", "2" }, new[] { oWorkflow.QRY_STR_OUTPUT, oWorkflow.QRY_STR_MODE, oWorkflow.QRY_STR_FROM, oWorkflow.QRY_STR_COND, oWorkflow.QRY_STR_TGT, oWorkflow.SRC_MODE_SQL, oWorkflow.OUTPUT_MODE_XML });
        }
    }
}
