/*
 * Drives the two school connectors against StandInServer processes that serve sample JSON, aiming
 * rule 3 or rule 4 at a server through ServiceURL in Project_1. Each connector's ImportUsers
 * writes people and organizations to Project_3 and new locations to the Users store, which the
 * tests then query. The cases cover a first import and a repeat, a remapped field, count and
 * extension reports written to the console, a wrong secret, and reading more than one page.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MqCenCore;
using Newtonsoft.Json.Linq;
using RecordImporterExample;
using Xunit;

namespace RecordImporter.Tests
{
    public class SchoolImportTests
    {
        /// <summary>
        /// Shared by the first four tests; each starts its own server on this file.
        /// </summary>
        private static readonly string PowerSchoolSample = Path.Combine(ImportCensus.Root, "stubs/PowerSchoolServer/sample.json");

        [Fact]
        public void PowerSchool_ImportsStaffAndActiveStudents_ThenUpdates()
        {
            using (var census = new ImportCensus())
            using (var server = new StandInServer("PowerSchoolServer", PowerSchoolSample))
            {
                // Rule 3 reaches the server only through this URL, so each test sets it before
                // importing.
                census.Sql("Project_1", "UPDATE tblDts SET ServiceURL = ? WHERE nID = 3", server.URL);

                new PowerSchoolConnector().ImportUsers(census.Session);

                // The district is stored as an organization row of category 9, found by its
                // external ID.
                Assert.Equal("Springfield School District", census.Sql("Project_3", "SELECT tTitle FROM tblDts WHERE Category = 9 AND ExternalID_PowerSchool = '6f1d2c3a-8b4e-4d9a-9f0e-1a2b3c4d5e6f'"));
                Assert.Equal("t9001|Ann Smith|1|Teachers", census.Sql("Project_3", "SELECT ExternalID_PowerSchool || '|' || tTitle || '|' || Category || '|' || Groups FROM tblDts WHERE Email = 'asmith@springfield.example.org'"));
                // The student is tied to organization 1, holds the locker value A12 in Notes, and
                // names its homeroom teacher by the teacher's title.
                Assert.Equal("jdoe|6|1|Students|A12|Ann Smith", census.Sql("Project_3", "SELECT LogonName || '|' || Category || '|' || Organization || '|' || Groups || '|' || Notes || '|' || Homeroom_Teacher FROM tblDts WHERE ExternalID_PowerSchool = 's5001'"));
                string school = census.Sql("Users", "SELECT nID FROM Location WHERE tName = 'USA\\Springfield\\Lincoln Elementary'").ToString();
                // Both people resolve to the location whose full name is USA\Springfield\Lincoln
                // Elementary, compared by its nID.
                Assert.Equal(2L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts WHERE ExternalID_PowerSchool IN ('t9001', 's5001') AND Location = ?", school));
                Assert.Equal(3L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts WHERE Groups = 'Students'"));
                Assert.Equal(0L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts WHERE tTitle = 'Tom Baker'"));
                // Eight rows in all, the count the second run must keep.
                Assert.Equal(8L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts"));
                // The level-4 location with the highest nID is the one whose full name joins USA,
                // Shelbyville and Washington Middle School.
                Assert.Equal("USA\\Shelbyville\\Washington Middle School", census.Sql("Users", "SELECT tName FROM Location WHERE nLevel = 4 ORDER BY nID DESC LIMIT 1"));

                // On the second run every person is matched: the count stays at 8 and Total_Added
                // is 0.
                census.MakeDue(3);
                new PowerSchoolConnector().ImportUsers(census.Session);
                Assert.Equal(8L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts"));
                Assert.Equal(0, census.Sql("Project_1", "SELECT Total_Added FROM tblDts WHERE nID = 3"));
            }
        }

        [Fact]
        public void PowerSchool_MappedColumnMissing_ImportsNoHalfConvertedStudents()
        {
            using (var census = new ImportCensus())
            using (var server = new StandInServer("PowerSchoolServer", PowerSchoolSample))
            {
                census.Sql("Project_1", "UPDATE tblDts SET ServiceURL = ? WHERE nID = 3", server.URL);
                // Field 84 of rule 3 is mapped to school_enrollment.school_number.
                census.Sql("Licenses", "UPDATE tblFieldMap_ImpRule SET tExternalFieldName = 'school_enrollment.school_number' WHERE nID = 3 AND nFieldID = 84");

                new PowerSchoolConnector().ImportUsers(census.Session);

                // Students 5002 and 5101 are not stored at all, while the teacher below still
                // imports.
                Assert.Equal(0L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts WHERE ExternalID_PowerSchool IN ('5002', '5101')"));
                Assert.Equal("t9001|Ann Smith", census.Sql("Project_3", "SELECT ExternalID_PowerSchool || '|' || tTitle FROM tblDts WHERE Email = 'asmith@springfield.example.org'"));
            }
        }

        [Fact]
        public void PowerSchool_CountAndExtensionTest_OnlyLog()
        {
            using (var census = new ImportCensus())
            using (var server = new StandInServer("PowerSchoolServer", PowerSchoolSample))
            {
                census.Sql("Project_1", "UPDATE tblDts SET ServiceURL = ? WHERE nID = 3", server.URL);
                // Output goes to a StringWriter for the asserts. The finally restores Console.Out
                // so that a failure does not leave later tests writing into it.
                var log = new StringWriter();
                TextWriter console = Console.Out;
                Console.SetOut(log);
                try
                {
                    AsyncVoid.Run(() => new PowerSchoolConnector().GetStudentsCount(census.Session, "school_enrollment.enroll_status==A"));
                    census.Session.OpenTrustedSession("service", Path.Combine(census.Folder, "CenInfoSession.xml"), "TRUSTED_SESSION_KEY_PLACEHOLDER");
                    AsyncVoid.Run(() => new PowerSchoolConnector().TestPowerSchoolExtensions(census.Session));
                }
                finally
                {
                    Console.SetOut(console);
                }

                // The printed count for students with enroll_status A is 3. The locker extension
                // field is shown with its mapped field and value.
                Assert.Contains("District total = 3", log.ToString());
                Assert.Contains("EXT.u_student_ext.locker (Notes-70) = A12", log.ToString());
                // Neither call writes any row to Project_3.
                Assert.Equal(0L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts"));
            }
        }

        [Fact]
        public void PowerSchool_WrongSecret_ImportsNothing()
        {
            using (var census = new ImportCensus())
            using (var server = new StandInServer("PowerSchoolServer", PowerSchoolSample))
            {
                // Only the secret differs from the working setup, and with it nothing reaches
                // Project_3.
                census.Sql("Project_1", "UPDATE tblDts SET ServiceURL = ?, SecretKey = 'wrong' WHERE nID = 3", server.URL);

                new PowerSchoolConnector().ImportUsers(census.Session);

                Assert.Equal(0L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts"));
            }
        }

        [Fact]
        public void OneRoster_ImportsTeachersAndStudentsOverPages()
        {
            using (var census = new ImportCensus())
            {
                JObject data = JObject.Parse(File.ReadAllText(Path.Combine(ImportCensus.Root, "stubs/OneRosterServer/sample.json")));
                // 100 students are added to the sample's first school, each with its own sourceId,
                // username and email, so every one must be stored as a separate person.
                var students = (JArray)data["schools"][0]["students"];
                for (int i = 0; i < 100; i++)
                {
                    students.Add(new JObject { ["sourceId"] = "G" + i, ["username"] = "g" + i, ["givenName"] = "Kid", ["familyName"] = "No" + i, ["email"] = "g" + i + "@x.org", ["schoolSourceId"] = "SCH1" });
                }
                // The enlarged data is written inside the census folder, so it is deleted with the
                // census.
                string dataFile = Path.Combine(census.Folder, "oneroster.json");
                File.WriteAllText(dataFile, data.ToString());
                // The server is killed as soon as the import returns; the queries below only read
                // the census.
                using (var server = new StandInServer("OneRosterServer", dataFile))
                {
                    // The import runs on a task that is waited on for at most two minutes, so a
                    // paging loop that never ends fails the test instead of hanging it.
                    census.Sql("Project_1", "UPDATE tblDts SET ServiceURL = ? WHERE nID = 4", server.URL);

                    // The server answers the page past the last one with an empty list: paging ends there.
                    Assert.True(Task.Run(() => new OneRosterConnector().ImportUsers(census.Session)).Wait(TimeSpan.FromMinutes(2)));
                }

                string school = census.Sql("Users", "SELECT nID FROM Location WHERE tName = 'USA\\Springfield\\Lincoln Elementary'").ToString();
                // 103 students at that school: the 100 added here plus three the sample already
                // places there.
                Assert.Equal(103L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts WHERE Groups = 'Students' AND Category = 6 AND Location = ?", school));
                Assert.Equal("Ann Smith|1|Teachers", census.Sql("Project_3", "SELECT tTitle || '|' || Category || '|' || Groups FROM tblDts WHERE ExternalID = 'T1'"));
                Assert.Equal(3L, census.Sql("Project_3", "SELECT COUNT(*) FROM tblDts WHERE Groups = 'Teachers'"));
                // Shelbyville's location is at level 3, one above the level-4 school location
                // expected in the first test.
                Assert.Equal(3, census.Sql("Users", "SELECT nLevel FROM Location WHERE tShortName = 'Shelbyville'"));
            }
        }
    }
}
