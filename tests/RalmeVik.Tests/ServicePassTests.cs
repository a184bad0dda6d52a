/*
 * PassCensus builds a census with RalmeVik/make-census.sh in a fresh temp folder and points its
 * token URL and its PowerSchool rule (row 3 of Project_1) at local StandInServer instances. It
 * also copies CenService.xml and VNExtConnector.exe into folders next to the test binaries. Sql
 * gives raw SQLite access to any store in the census, and Pass runs one service pass through
 * reflection. The test runs three passes. It checks the imported records, the step timestamps,
 * that an immediate second pass changes no LastRun, and what a third pass does after data is aged
 * and a run is requested.
 */
using System;
using System.Diagnostics;
using System.IO;
using MqCenCore;
using RecordImporter.Tests;
using Xunit;

namespace RalmeVik.Tests
{
    /// <summary>
    /// A census made by RalmeVik/make-census.sh, with its token URL on a Google stand-in server and its PowerSchool
    /// rule on a PowerSchool stand-in server; the service logon-info file and the exporters beside the tests.
    /// </summary>
    public sealed class PassCensus : IDisposable
    {
        /// <summary>
        /// A full GUID gives every fixture its own census folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "pass-" + Guid.NewGuid().ToString("N"));
        public readonly StandInServer Google = new StandInServer("GoogleServer", Path.Combine(ImportCensus.Root, "stubs/GoogleServer/sample.json"));
        public readonly StandInServer PowerSchool = new StandInServer("PowerSchoolServer", Path.Combine(ImportCensus.Root, "stubs/PowerSchoolServer/sample.json"));

        public PassCensus()
        {
            // The census folder and the token URL are passed as script arguments.
            using (Process oScript = Process.Start(new ProcessStartInfo("bash", Path.Combine(ImportCensus.Root, "RalmeVik/make-census.sh") + " " + Folder + " " + Google.URL + "/token") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is redirected, so it is read to the end before waiting; a full
                // pipe buffer would otherwise block the script.
                oScript.StandardOutput.ReadToEnd();
                oScript.WaitForExit();
            }
            string sBin = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(ImportCensus.Root, "RalmeVik/bin/Debug/CenService.xml"), Path.Combine(sBin, "CenService.xml"), true);
            // Gives each of the three DataExport folders its own copy of the connector executable
            // from the binaries folder.
            foreach (string sFolder in new[] { "SCCM", "VAM", "Solarwinds" })
            {
                Directory.CreateDirectory(Path.Combine(sBin, "DataExport", sFolder));
                File.Copy(Path.Combine(sBin, "VNExtConnector.exe"), Path.Combine(sBin, "DataExport", sFolder, "VNExtConnector.exe"), true);
            }
            Sql("Project_1", "UPDATE tblDts SET ServiceURL = ? WHERE nID = 3", PowerSchool.URL);
        }

        /// <summary>
        /// Opens a new connection to "&lt;store&gt;.db" on every call and binds aValues to the "?"
        /// placeholders in order. ExecuteScalar returns the first column of the first row. SQLite
        /// counts come back as long, which is why the asserts compare with 0L.
        /// </summary>
        public object Sql(string sStore, string sSQL, params object[] aValues)
        {
            using (var oConn = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(Folder, sStore + ".db")))
            using (var oCmd = new Mono.Data.Sqlite.SqliteCommand(sSQL, oConn))
            {
                oConn.Open();
                foreach (object oValue in aValues)
                {
                    oCmd.Parameters.Add(new Mono.Data.Sqlite.SqliteParameter { Value = oValue });
                }
                return oCmd.ExecuteScalar();
            }
        }

        /// <summary>One pass of the service, as its timer runs it.</summary>
        public void Pass()
        {
            // The executer type is found by name in the service's assembly and built with its
            // parameterless constructor; then ExecuteAll is called with no arguments.
            object oExecuter = Activator.CreateInstance(typeof(RalmeVikService).Assembly.GetType("RalmeVik.ServiceTasksExecuter"));
            oExecuter.GetType().GetMethod("ExecuteAll").Invoke(oExecuter, null);
        }

        public void Dispose()
        {
            // The servers are stopped before the census folder they serve is deleted.
            Google.Dispose();
            PowerSchool.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    public class ServicePassTests
    {
        [Fact]
        public void APass_RunsEachDueStep_AndTheNextPassSkipsWhatIsNotDue()
        {
            using (var census = new PassCensus())
            {
                string usersFolder = Directory.CreateDirectory(Path.Combine(census.Folder, "Files_1", "ImportFiles", "1")).FullName;
                // The CSV has one data row, E1 Ann Lee, and leaves Company, Department, Job Title
                // and Group empty.
                File.WriteAllText(Path.Combine(usersFolder, "users.csv"), "Employee ID,First Name,Last Name,Email,Location,Company,Department,Job Title,Group\nE1,Ann,Lee,ann@x.org,USA,,,,\n");

                census.Pass();

                // The CSV row is imported into Project_3.
                Assert.Equal("Ann Lee", census.Sql("Project_3", "SELECT tTitle FROM tblDts WHERE ExternalID = 'E1'"));
                // The record served by the PowerSchool server is imported, keyed by its
                // PowerSchool external ID.
                Assert.Equal("Jane Doe", census.Sql("Project_3", "SELECT tTitle FROM tblDts WHERE ExternalID_PowerSchool = 's5001'"));
                Assert.Equal("3", census.Sql("CensusWeb", "SELECT group_concat(nID) FROM tblViewSessions"));
                Assert.Equal("2,2,1", census.Sql("Project_3", "SELECT group_concat(State) FROM tblDts WHERE nID <= 3"));
                // The pass replaced the stored access token of row 112.
                Assert.NotEqual("old", census.Sql("Project_1", "SELECT AccessToken FROM tblDts WHERE nID = 112"));
                // Each step listed here now has a LastRun.
                Assert.Equal(0L, census.Sql("Project_1", "SELECT COUNT(*) FROM tblDts WHERE nID IN (103, 106, 107, 108, 109, 110, 111) AND LastRun IS NULL"));
                // Row 111's RunNow flag is cleared after its run.
                Assert.Equal(0, census.Sql("Project_1", "SELECT RunNow FROM tblDts WHERE nID = 111"));
                // Takes the LastRun values of four steps as one comma-joined string, to compare
                // after the next pass.
                object lastRun = census.Sql("Project_1", "SELECT group_concat(LastRun) FROM tblDts WHERE nID IN (1, 3, 103, 106)");

                census.Pass();

                // An immediate second pass finds none of these steps due, so the string is
                // unchanged.
                Assert.Equal(lastRun, census.Sql("Project_1", "SELECT group_concat(LastRun) FROM tblDts WHERE nID IN (1, 3, 103, 106)"));

                // Moves E1's last import 40 days back and asks row 109 to run now before the third
                // pass.
                census.Sql("Project_3", "UPDATE tblDts SET Last_Imported_Date = datetime('now', 'localtime', '-40 days') WHERE ExternalID = 'E1'");
                census.Sql("Project_1", "UPDATE tblDts SET RunNow = 1 WHERE nID = 109");
                census.Pass();

                // Ordering by ExternalID puts E1's state first and X3's second.
                Assert.Equal("2,1", census.Sql("Project_3", "SELECT group_concat(State) FROM (SELECT State FROM tblDts WHERE ExternalID IN ('E1', 'X3') ORDER BY ExternalID)"));
            }
        }
    }
}
