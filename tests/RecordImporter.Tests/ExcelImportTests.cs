/*
 * Runs the Excel and CSV import rules end to end on a fresh census. Each test writes sheets into a
 * rule's folder with ImportCensus, runs ExcelImporter on the census session, then checks the
 * result with SQL against the project stores. Rule 1 imports users into Project_3 and rule 2
 * imports assets into Project_2. The run totals and scheduling state sit in the rule rows of
 * Project_1. A rule that has run does not run again until MakeDue or a cleared LastRun makes it
 * due, so tests that import twice reset it between runs.
 */
using System;
using System.IO;
using System.Linq;
using MqCenCore;
using Xunit;

namespace RecordImporter.Tests
{
    public class ExcelImportTests
    {
        /// <summary>
        /// Header of the user sheets. Each test row gives one value per column in this order, so a
        /// row for a header with a column removed must drop the same position.
        /// </summary>
        private static readonly string[] UserHeader = { "Employee ID", "First Name", "Last Name", "Email", "Location", "Company", "Department", "Job Title", "Group" };
        /// <summary>
        /// Header of the asset sheets: the external ID comes first and the asset type is a number
        /// in the fourth column.
        /// </summary>
        private static readonly string[] AssetHeader = { "Asset ID", "Serial", "Name", "Type", "Tag" };

        [Fact]
        public void ExcelUsers_FromXlsxAndCsv_CreateThenUpdateWithoutDuplicates()
        {
            using (var census = new ImportCensus())
            {
                string folder = census.RuleFolder(1);
                // Both files sit in rule 1's folder and are read in the same run, so the xlsx and
                // CSV rows add up to three staff plus three pupils.
                ImportCensus.WriteXlsx(Path.Combine(folder, "staff.xlsx"), UserHeader,
                    new[] { "E1", "Ann", "Lee", "ann@x.org", "Springfield", "Acme", "Sales", "Manager", "teacher" },
                    new[] { "E2", "Bob", "Ray", "bob@x.org", "USA", "Acme", "IT", "Technician", "" },
                    new[] { "E3", "Cy", "Day", "cy@x.org", "Nowhere", "Beta", "IT", "Manager", "" });
                ImportCensus.WriteCsv(Path.Combine(folder, "pupils.csv"), UserHeader,
                    new[] { "P1", "Dee", "Fox", "dee@x.org", "Springfield", "Acme", "", "", "pupil" },
                    new[] { "P2", "Eve", "Gil", "eve@x.org", "Springfield", "Acme", "", "", "pupil" },
                    new[] { "P3", "Fay", "Hu", "fay@x.org", "Springfield", "Acme", "", "", "pupil" });

                new ExcelImporter(census.Session).ImportUsers();

                // The six imported people have no category. Two more rows of category 9 are
                // expected, matching the two distinct Company values.
                Assert.Equal(6L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts WHERE Category IS NULL"));
                Assert.Equal(2L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts WHERE Category = 9"));
                string acme = census.Sql("Project_3", "SELECT nID FROM tblDts WHERE tTitle = 'Acme'").ToString();
                // Five of the six people name Acme as their company (E1, E2 and the three pupils),
                // so all five point at the Acme row by its nID, compared as text.
                Assert.Equal(5L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts WHERE Organization = ?", acme));
                // A Location name that matches a stored location is replaced by that location's
                // ID: "Springfield" gives 2 and "USA" gives 1. "Nowhere" matches none and is kept
                // as typed.
                Assert.Equal("2", census.Sql("Project_3", "SELECT Location FROM tblDts WHERE ExternalID = 'E1'"));
                Assert.Equal("1", census.Sql("Project_3", "SELECT Location FROM tblDts WHERE ExternalID = 'E2'"));
                Assert.Equal("Nowhere", census.Sql("Project_3", "SELECT Location FROM tblDts WHERE ExternalID = 'E3'"));
                // Group values are mapped to group names: "teacher" becomes Teachers here, and
                // "pupil" becomes Students for P3.
                Assert.Equal("Ann Lee|Sales|Manager|Teachers", census.Sql("Project_3", "SELECT tTitle || '|' || Department || '|' || JobTitle || '|' || Groups FROM tblDts WHERE ExternalID = 'E1'"));
                Assert.Equal(4L, census.Sql("Users", "SELECT COUNT(*) FROM tblRoles"));
                Assert.Equal("Students", census.Sql("Project_3", "SELECT Groups FROM tblDts WHERE ExternalID = 'P3'"));

                // The rewrite keeps only P2, with a changed email, while staff.xlsx still holds
                // its three rows.
                ImportCensus.WriteCsv(Path.Combine(folder, "pupils.csv"), UserHeader, new[] { "P2", "Eve", "Gil", "eve.gil@x.org", "Springfield", "Acme", "", "", "pupil" });
                // Having just run, the rule would not be due without this, and the second import
                // would do nothing.
                census.MakeDue(1);
                new ExcelImporter(census.Session).ImportUsers();

                // Still eight rows: P2 is updated in place, and P1 and P3 stay stored although
                // they are gone from the file.
                Assert.Equal(8L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts"));
                Assert.Equal("eve.gil@x.org", census.Sql("Project_3", "SELECT Email FROM tblDts WHERE ExternalID = 'P2'"));
                // The totals cover only the second run: 4 processed (3 staff plus P2), none added,
                // all 4 synchronized, no errors.
                Assert.Equal("4|0|4|0", census.Sql("Project_1", "SELECT Total_Processed || '|' || Total_Added || '|' || Total_Synchronized || '|' || Total_Errors FROM tblDts WHERE nID = 1"));
            }
        }

        [Fact]
        public void ExcelUsers_RowWithoutKeyIsAnError_AMissingMappedColumnIsSkipped_AndARuleNotDueIsNotRun()
        {
            using (var census = new ImportCensus())
            {
                // Each row has eight values to fit the eight-column header. The second row has an
                // empty Employee ID, the key that users are matched by.
                string folder = census.RuleFolder(1);
                // The sheet has no Location column, which the rule maps.
                ImportCensus.WriteCsv(Path.Combine(folder, "users.csv"), UserHeader.Where(h => h != "Location").ToArray(),
                    new[] { "E1", "Ann", "Lee", "ann@x.org", "", "", "", "teacher" },
                    new[] { "", "No", "Key", "", "", "", "", "" });

                new ExcelImporter(census.Session).ImportUsers();
                // Only E1 is stored. The keyless row creates no user, and the missing Location
                // column does not stop E1.
                Assert.Equal(1L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts"));
                Assert.Equal("Teachers", census.Sql("Project_3", "SELECT Groups FROM tblDts WHERE ExternalID = 'E1'"));
                // Totals 2|1|1: two rows processed, one added (E1) and one error (the row without
                // a key).
                Assert.Equal("2|1|1", census.Sql("Project_1", "SELECT Total_Processed || '|' || Total_Added || '|' || Total_Errors FROM tblDts WHERE nID = 1"));

                // This file is valid, but the rule is not made due, so the call skips the rule, E9
                // is never read and the count stays at 1.
                ImportCensus.WriteCsv(Path.Combine(folder, "more.csv"), UserHeader, new[] { "E9", "Max", "New", "max@x.org", "", "", "", "", "" });
                new ExcelImporter(census.Session).ImportUsers();
                Assert.Equal(1L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts"));
            }
        }

        [Fact]
        public void ExcelAssets_MatchByExternalIDThenSerial()
        {
            using (var census = new ImportCensus())
            {
                // Four stored assets. Asset 1 has external ID A1, assets 2 and 3 have none, and
                // asset 9 has an empty one; their types are 3, 5, 7 and 3.
                census.Sql("Project_2", "INSERT INTO tblDts (nID, tTitle, Serial_Number, AssetType, ExternalID) VALUES (1, 'Old laptop', 'SN-1', 3, 'A1'), (2, 'Old printer', 'SN-2', 5, NULL), (3, 'Desk', 'SN-3', 7, NULL), (9, 'Tablet', 'SN-9', 3, '')");
                // Row by row: A1 matches asset 1 by external ID. A2 has no stored match by ID, so
                // it falls back to serial SN-2 with the same type 5. A3's serial SN-3 is stored
                // with type 7 rather than 8. The last row has a serial that nothing stores.
                ImportCensus.WriteCsv(Path.Combine(census.RuleFolder(2), "assets.csv"), AssetHeader,
                    new[] { "A1", "SN-1X", "Laptop", "3", "T1" },
                    new[] { "A2", "SN-2", "Printer", "5", "T2" },
                    new[] { "A3", "SN-3", "Chair", "8", "T3" },
                    new[] { "", "SN-4", "Monitor", "3", "T4" });

                new ExcelImporter(census.Session).ImportAssets(false);

                // Matched by external ID, asset 1 takes the row's new name and serial.
                Assert.Equal("Laptop|SN-1X", census.Sql("Project_2", "SELECT tTitle || '|' || Serial_Number FROM tblDts WHERE nID = 1"));
                // Matched by serial, asset 2 also takes the row's external ID, so later runs can
                // match it by ID.
                Assert.Equal("Printer|A2", census.Sql("Project_2", "SELECT tTitle || '|' || ExternalID FROM tblDts WHERE nID = 2"));
                // SN-3 belongs to an asset of another type, so the chair is a new asset.
                Assert.Equal("Desk", census.Sql("Project_2", "SELECT tTitle FROM tblDts WHERE nID = 3"));
                // The new chair carries type 8 from the row and IntegrationSource 2, the ID of the
                // rule that created it.
                Assert.Equal("Chair|8|2", census.Sql("Project_2", "SELECT tTitle || '|' || AssetType || '|' || IntegrationSource FROM tblDts WHERE Serial_Number = 'SN-3' AND nID <> 3"));
                // A row without an external ID is not matched to a stored asset whose external ID is empty.
                Assert.Equal("Tablet", census.Sql("Project_2", "SELECT tTitle FROM tblDts WHERE nID = 9"));
                // The keyless row still creates an asset of its own.
                Assert.Equal("SN-4", census.Sql("Project_2", "SELECT Serial_Number FROM tblDts WHERE tTitle = 'Monitor'"));
            }
        }

        [Fact]
        public void ExcelAssets_ModesImportNewSyncAndBoth()
        {
            using (var census = new ImportCensus())
            {
                // Asset 1, with external ID A1, is the existing item that each run could sync.
                census.Sql("Project_2", "INSERT INTO tblDts (nID, tTitle, Serial_Number, AssetType, ExternalID) VALUES (1, 'Old', 'SN-1', 3, 'A1')");
                string file = Path.Combine(census.RuleFolder(2), "assets.csv");
                // Each file holds the header, a row for A1 that would rename asset 1, and a row
                // whose external ID and serial come from the name. Every run therefore offers a
                // different new asset.
                Func<string, string[][]> rows = name => new[] { AssetHeader, new[] { "A1", "SN-1", name, "3", "" }, new[] { name, "SN-" + name, name, "3", "" } };

                // ImportNewItemsAndSync on rule 2's row selects the mode. Value 1 adds the new row
                // but leaves asset 1 named Old.
                census.Sql("Project_1", "UPDATE tblDts SET ImportNewItemsAndSync = 1 WHERE nID = 2");
                ImportCensus.WriteCsv(file, rows("New"));
                new ExcelImporter(census.Session).ImportAssets(false);
                Assert.Equal("Old,New", census.Sql("Project_2", "SELECT group_concat(tTitle) FROM tblDts"));

                // Value 2 only syncs: asset 1 is renamed Synced and no asset named Synced is
                // added. LastRun is cleared so the rule is due again.
                census.Sql("Project_1", "UPDATE tblDts SET ImportNewItemsAndSync = 2, LastRun = NULL WHERE nID = 2");
                ImportCensus.WriteCsv(file, rows("Synced"));
                new ExcelImporter(census.Session).ImportAssets(false);
                Assert.Equal("Synced,New", census.Sql("Project_2", "SELECT group_concat(tTitle) FROM tblDts"));

                // Value 0 does both: asset 1 becomes Both, and a third asset named Both is added
                // after New.
                census.Sql("Project_1", "UPDATE tblDts SET ImportNewItemsAndSync = 0, LastRun = NULL WHERE nID = 2");
                ImportCensus.WriteCsv(file, rows("Both"));
                new ExcelImporter(census.Session).ImportAssets(false);
                Assert.Equal("Both,New,Both", census.Sql("Project_2", "SELECT group_concat(tTitle) FROM tblDts"));
            }
        }

        [Fact]
        public void ImportContinuation_AnUnfinishedRunResumes_AFinishedOneStartsOver()
        {
            using (var census = new ImportCensus())
            {
                // The header plus 150 assets, A1 to A150, all of type 3.
                string[][] rows = new[] { AssetHeader }.Concat(Enumerable.Range(1, 150).Select(i => new[] { "A" + i, "SN-" + i, "PC " + i, "3", "" })).ToArray();
                ImportCensus.WriteCsv(Path.Combine(census.RuleFolder(2), "assets.csv"), rows);
                // A run that wrote its first page two hours ago and stopped.
                census.Sql("Project_1", "UPDATE tblDts SET LastImportedItem = '0001.000000100' WHERE nID = 2");
                // The history row for rule 2 stamps that interrupted run, so the next run resumes
                // it instead of starting over.
                census.Sql("Project_1", "INSERT INTO tblHistory (nRecordID, nFieldID, tValue, dTimeStamp) VALUES (2, 115, '100', ?)", DateTime.Now.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss"));

                new ExcelImporter(census.Session).ImportAssets(false);
                // Only 50 assets, rows 101 to 150: the first 100 rows are taken as already
                // imported and skipped.
                Assert.Equal(50L, census.Sql("Project_2", "SELECT COUNT(*) FROM tblDts"));
                // A run that reaches the end clears LastImportedItem. Its completion time becomes
                // the rule's LastRun, which is also what the continuation reports as the last
                // completed import.
                Assert.Equal("", census.Sql("Project_1", "SELECT LastImportedItem FROM tblDts WHERE nID = 2"));
                ImportRule rule = ImportRuleCollection.Get(2, census.Session);
                Assert.Equal(rule.ScheduledTask.LastRun, new ImportContinuation(rule, census.Session.OpenProject(VNProject.ProjTemplate.AdmAllTypes)).GetLastCompletedImportTS());

                // The last run is now finished, so a new run starts over at row 1. Rows 1 to 100
                // are added and rows 101 to 150 are matched, giving 150 assets with no duplicates.
                census.MakeDue(2);
                new ExcelImporter(census.Session).ImportAssets(false);
                Assert.Equal(150L, census.Sql("Project_2", "SELECT COUNT(*) FROM tblDts"));
            }
        }
    }
}
