/*
 * Checks the query and export helpers against a throwaway census. Exporter writes CSV and rows
 * XML. Formula builds unique user names and e-mail addresses from a pattern. QueryCollection loads
 * stored queries, and QueryEngine picks provider-specific SQL and builds data sets in three
 * styles. Each test seeds its own rows with ExecuteQuery before calling the class under test, and
 * disposes its Census at the end.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using CensusCore.Common;
using CensusExample;
using MqCenUtilsNET;
using MqDBTools404;
using VNDBUtils;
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
                // One title has a comma and a quote and the other has angle brackets, to test the
                // escaping of each format.
                oProject.ExecuteQuery("INSERT INTO [tblDts] ([nID], [tTitle]) VALUES (?, ?), (?, ?)", cenDataStoreType.cenDat, 1, "Laptop, 14\"", 2, "<Dock>");

                var oExporter = new Exporter();
                // Init takes the project and the session's application before any export.
                oExporter.Init(oProject.MqProject, oSession.CenSessionApp);
                const string SQL = "SELECT [nID], [tTitle] FROM [tblDts] ORDER BY [nID]";

                // The CSV has a header of field names and CRLF line ends. A value with a comma is
                // quoted and its inner quote doubled, so 'Laptop, 14"' becomes "Laptop, 14""". The
                // angle brackets stay as they are.
                Assert.Equal("nID,tTitle\r\n1,\"Laptop, 14\"\"\"\r\n2,<Dock>\r\n", Encoding.UTF8.GetString(oExporter.Export(SQL, "CSV")));
                // An unknown format gives an empty byte array, not an exception.
                Assert.Empty(oExporter.Export(SQL, "NoSuchFormat"));
                // The second argument names the column whose value becomes each row's id; cell
                // text is XML-escaped, as &quot; and &lt; show.
                Assert.Equal("<rows><row id=\"1\"><cell>1</cell><cell>Laptop, 14&quot;</cell></row><row id=\"2\"><cell>2</cell><cell>&lt;Dock&gt;</cell></row></rows>", oExporter.ExportXML(SQL, "nID"));
            }
        }

        [Fact]
        public void FormulaTakesTheConditionsPatternThenWidensAndNumbersAClash()
        {
            using (var oCensus = new Census())
            {
                CensusSessionCore oSession = oCensus.Open();
                var oUsers = new VNDataStore(MqCenUtils.GetDataStore(oSession.CenSessionApp.DataStores, cenDataStoreType.cenUsers));
                oUsers.ExecuteQuery("CREATE TABLE [tblFormula] ([tPattern] TEXT, [tReplace] TEXT, [tRole] TEXT)");
                // The condition row takes the first letter of the first word plus the last word,
                // for rows whose tRole is "Staff".
                oUsers.ExecuteQuery("INSERT INTO [tblFormula] VALUES (?, ?, ?)", @"^(\w{1})\w*\s(\w+)$", "$1$2", "Staff");
                Formula oFormula = NewFormula(oSession, "Staff", "tUserName", false);

                // The expected "jsmith" shows the result comes back in lower case.
                Assert.Equal("jsmith", oFormula.ResolveFormula("John Smith"));
                CensusFolder.AddUser(oCensus.Folder, "jsmith", "x", "");
                // With jsmith taken, the first word widens by one letter, giving josmith.
                Assert.Equal("josmith", oFormula.ResolveFormula("John Smith"));
                foreach (string sUser in new[] { "josmith", "johsmith", "johnsmith" })
                {
                    CensusFolder.AddUser(oCensus.Folder, sUser, "x", "");
                }
                // Once the whole first word is used and johnsmith is taken too, a number is
                // appended.
                Assert.Equal("johnsmith1", oFormula.ResolveFormula("John Smith"));
            }
        }

        [Fact]
        public void FormulaWithoutConditionTakesTheSettingsPatternAndNumbersBeforeTheAt()
        {
            using (var oCensus = new Census())
            {
                CensusSessionCore oSession = oCensus.Open();
                var oLicenses = new VNDataStore(MqCenUtils.GetDataStore(oSession.CenSessionApp.DataStores, cenDataStoreType.cenLicenses));
                // Lower-case classes on a capitalised name: the first try matches regardless of case, as the retries do.
                oLicenses.ExecuteQuery("INSERT INTO [tblSettings] ([nID], [tValue]) VALUES (50, ?), (51, ?)", @"^([a-z]+)\s([a-z]+)$", "$1.$2@school.org");
                // AddUser's last argument is the very address the pattern gives, so the first
                // result clashes.
                CensusFolder.AddUser(oCensus.Folder, "js", "x", "john.smith@school.org");

                // An empty ConditionValue leads to the settings named by DefaultFormulaID and
                // DefaultFormulaReplaceID (50 and 51). With IsEmail set, the clash number goes
                // before the '@'.
                Assert.Equal("john.smith1@school.org", NewFormula(oSession, "", "tEmailName", true).ResolveFormula("John Smith"));
            }
        }

        private static Formula NewFormula(CensusSessionCore oSession, string sCondition, string sUniquenessField, bool bEmail)
        {
            // The properties are set before Initialize, which gets the users store first and the
            // licenses store second.
            var oFormula = new Formula
            {
                PatternTable = "tblFormula",
                TablePatternField = "tPattern",
                TablePatternReplaceField = "tReplace",
                TableConditionField = "tRole",
                ConditionValue = sCondition,
                DefaultFormulaID = 50,
                DefaultFormulaReplaceID = 51,
                UniquenessTable = "tblUser",
                UniquenessField = sUniquenessField,
                IsEmail = bEmail
            };
            oFormula.Initialize(MqCenUtils.GetDataStore(oSession.CenSessionApp.DataStores, cenDataStoreType.cenUsers), MqCenUtils.GetDataStore(oSession.CenSessionApp.DataStores, cenDataStoreType.cenLicenses));
            return oFormula;
        }

        [Fact]
        public void QueryCollectionLoadsTheProjectsStoredQueries()
        {
            using (var oCensus = new Census())
            {
                ProjectManager oProject = oCensus.Open().OpenProject("Assets");
                // The second query leaves sort and layout NULL.
                oProject.ExecuteQuery("INSERT INTO [tblSystemCustomQueries] ([nID], [tCaption], [nDefaultSort], [nDefaultLayout]) VALUES (?, ?, ?, ?), (?, ?, NULL, NULL)", cenDataStoreType.cenDat, 1, "Laptops", 3, 4, 2, "All");

                var oQueries = new QueryCollection();
                Assert.True(oQueries.Load(MqCenUtils.GetDataStore(oProject.DataStores, cenDataStoreType.cenDat)));
                Query oQuery = oQueries.Item(1);
                Assert.Equal(new object[] { 1, "Laptops", 3, 4 }, new object[] { oQuery.ID, oQuery.Caption, oQuery.DefaultSortID, oQuery.DefaultLayoutID });
                // A NULL default sort reads as 0.
                Assert.Equal(0, oQueries.Item(2).DefaultSortID);
                Assert.False(oQueries.Exists(3));
                // An unknown ID gives null from Item, not an exception.
                Assert.Null(oQueries.Item(3));
                // Load reports false when handed the users store instead of the project's dat
                // store.
                Assert.False(new QueryCollection().Load(MqCenUtils.GetDataStore(oProject.DataStores, cenDataStoreType.cenUsers)));
            }
        }

        [Fact]
        public void CustomQuerySqlIsTheTextForTheDatStoresProvider()
        {
            using (var oCensus = new Census())
            {
                var oContext = oCensus.WebRequest();
                // CustomQueries.xml goes where Server.MapPath puts it for this request; each query
                // carries a Jet text and a SQL Server text.
                File.WriteAllText(oContext.Server.MapPath("CustomQueries.xml"), "<Queries><Query><ID>1</ID><JetSQL>SELECT TOP 5 * FROM [tblDts]</JetSQL><SQLServerSQL>SELECT TOP (5) * FROM [tblDts]</SQLServerSQL></Query></Queries>");
                CensusSessionCore oJet = oCensus.Open();
                // The session file is rewritten only after oJet is open, so the next Open uses the
                // SQL Server provider while oJet still answers with the Jet text.
                File.WriteAllText(oCensus.SessionFile, "<CenSessionInfo><CensusFolder Provider=\"cenSQLServerDataStore\">.</CensusFolder></CenSessionInfo>");
                CensusSessionCore oSQLServer = oCensus.Open();

                Assert.Equal("SELECT TOP 5 * FROM [tblDts]", new QueryEngine(oJet, oJet.OpenProject("Assets")).GetCustomQuerySQL(1));
                var oEngine = new QueryEngine(oSQLServer, oSQLServer.OpenProject("Assets"));
                Assert.Equal("SELECT TOP (5) * FROM [tblDts]", oEngine.GetCustomQuerySQL(1));
                // An ID absent from the file gives null.
                Assert.Null(oEngine.GetCustomQuerySQL(2));
            }
        }

        [Fact]
        public void QueryDataSetInEachStyle()
        {
            using (var oCensus = new Census())
            {
                CensusSessionCore oSession = oCensus.Open();
                ProjectManager oProject = oSession.OpenProject("Assets");
                oProject.ExecuteQuery("INSERT INTO [tblDts] ([nID], [tTitle], [Serial_Number]) VALUES (1, 'Laptop', 'SN-1'), (2, 'Laptop', 'SN-2'), (3, 'Dock', 'SN-3')");
                // Query 1 keeps only the two Laptop records; query 2 has no condition.
                oProject.ExecuteQuery("INSERT INTO [tblSystemCustomQueries] ([nID], [tCaption], [tWhere]) VALUES (1, 'Laptops', ?), (2, 'All', NULL)", cenDataStoreType.cenDat, "[tTitle] = 'Laptop'");
                var oEngine = new QueryEngine(oSession, oProject);

                // The field IDs pick the columns, which come back under their captions, not their
                // column names.
                DataTable oFlat = oEngine.GetQueryDataSet(1, new[] { 2, 3 }, QueryStyle.FlatData).Tables[0];
                Assert.Equal(new[] { "Title", "Serial Number" }, oFlat.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                Assert.Equal(new[] { "SN-1", "SN-2" }, oFlat.Rows.Cast<DataRow>().Select(r => r[1]));
                // Total gives one row whose single cell is the count, as a long.
                Assert.Equal(2L, oEngine.GetQueryDataSet(1, new[] { 2 }, QueryStyle.Total).Tables[0].Rows[0][0]);
                // Counted and grouped by the first field, also when the query has more.
                DataTable oCount = oEngine.GetQueryDataSet(2, new[] { 2, 3 }, QueryStyle.FieldCount).Tables[0];
                // The rows are sorted before the comparison, since group order is not asserted.
                Assert.Equal(new[] { "Dock=1", "Laptop=2" }, oCount.Rows.Cast<DataRow>().Select(r => r["Title"] + "=" + r[2]).OrderBy(s => s));
            }
        }

        [Fact]
        public void WorkflowGivesTheQueryStringKeysAndModes()
        {
            // Only constant values are checked, so no census is needed.
            var oWorkflow = new Workflow();
            Assert.Equal(new[] { "output", "m", "from", "Cond", "Target", "1", "2" }, new[] { oWorkflow.QRY_STR_OUTPUT, oWorkflow.QRY_STR_MODE, oWorkflow.QRY_STR_FROM, oWorkflow.QRY_STR_COND, oWorkflow.QRY_STR_TGT, oWorkflow.SRC_MODE_SQL, oWorkflow.OUTPUT_MODE_XML });
        }
    }
}
