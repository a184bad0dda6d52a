/*
 * Tests the record-conversion helpers. Person and PersonName are source objects; their lowercase
 * property names are the external names that the field map and the flattened columns use. The
 * first test runs ImportToDataTableConverter with a UserDataConverter created by reflection and
 * checks dotted column names, date text, the tSID column, and how role and choice values are
 * resolved. The second test checks that ImportRuleCollection.Get returns a rule by nID, or null.
 * The third writes rowset XML files for AssetConverter.ImportFromFile and checks that only
 * matching assets are updated and that a file which does not parse stays in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using MqCenCore;
using Xunit;

namespace RecordImporter.Tests
{
    public class ConversionTests
    {
        public class Person
        {
            public string id { get; set; }
            public PersonName name { get; set; }
            public string dept { get; set; }
            public string grp { get; set; }
            /// <summary>
            /// The field is not nullable, so a person built without it gets DateTime's default.
            /// </summary>
            public DateTime born { get; set; }
        }

        public class PersonName
        {
            public string first { get; set; }
            public string last { get; set; }
        }

        [Fact]
        public void ImportToDataTable_FlattensObjects_AndUserDataConverterResolvesRolesAndChoices()
        {
            using (var census = new ImportCensus())
            {
                // Maps field 85 from 'dept' and creates missing choice values for it. Maps field
                // 90 from 'grp' without creating any.
                census.Sql("Licenses", "INSERT INTO tblFieldMap_ImpRule (nID, nFieldID, tExternalFieldName, bCreateChoiceValIfMissing) VALUES (1, 85, 'dept', 1), (1, 90, 'grp', 0)");
                ImportRule rule = ImportRuleCollection.Get(1, census.Session);
                // The converter type is found by name and built with the session as its
                // constructor argument; its ImportRule property is then set through reflection.
                var userConverter = (IImportRecordConverter)Activator.CreateInstance(typeof(ImportToDataTableConverter).Assembly.GetType("RecordImporter.UserDataConverter"), census.Session);
                userConverter.GetType().GetProperty("ImportRule").SetValue(userConverter, rule);
                var people = new List<Person>
                {
                    new Person { id = "7", name = new PersonName { first = "Ann", last = "Lee" }, dept = "Science", grp = "pupil", born = new DateTime(2010, 5, 1) },
                    new Person { id = "8", name = new PersonName { first = "Bob", last = "Ray" }, dept = "Science", grp = "teacher" }
                };

                // With ConvertPropertiesInLowerLevels on, nested properties become columns such as
                // "name.last".
                DataTable table = new ImportToDataTableConverter(userConverter) { ConvertPropertiesInLowerLevels = true }.Convert(people, rule);

                Assert.Equal(2, table.Rows.Count);
                Assert.Equal("Lee", table.Rows[0]["name.last"]);
                // Dates are written as short-date text in the current culture.
                Assert.Equal(new DateTime(2010, 5, 1).ToShortDateString(), table.Rows[0]["born"]);
                Assert.True(table.Columns.Contains("tSID"));
                // 'Science' stays as it is; 'pupil' becomes "Students".
                Assert.Equal("Science|Students", table.Rows[0]["dept"] + "|" + table.Rows[0]["grp"]);
                Assert.Equal("Teachers", table.Rows[1]["grp"]);
                // Both people share 'Science', yet only one role of type 1 exists with that name.
                Assert.Equal(1L, census.Sql("Users", "SELECT COUNT(*) FROM tblRoles WHERE tName = 'Science' AND nType = 1"));
            }
        }

        [Fact]
        public void ImportRuleCollection_GetFindsAConfigurationItemWithoutASource()
        {
            using (var census = new ImportCensus())
            {
                Assert.Equal("MvWSI settings", ImportRuleCollection.Get(101, census.Session).Name);
                // An nID without a rule gives null rather than an exception.
                Assert.Null(ImportRuleCollection.Get(999, census.Session));
            }
        }

        [Fact]
        public void ChromeFiles_UpdateOnlyAssetsWithMatchingExternalID_AndKeepAFileThatDoesNotParse()
        {
            using (var census = new ImportCensus())
            {
                census.Sql("Project_2", "INSERT INTO tblDts (nID, tTitle, ExternalID, Notes) VALUES (1, 'CB 1', 'D1', 'kept'), (2, 'CB 2', 'D2', NULL), (3, 'CB 3', 'D3', NULL)");
                string folder = Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExternalImports", "ChromeOsDevices")).FullName;
                string rowset = "<xml xmlns:rs='urn:schemas-microsoft-com:rowset' xmlns:z='#RowsetSchema'><rs:data>{0}</rs:data></xml>";
                // In a.xml, D1's values are URL-encoded, and its empty notes keep the stored
                // "kept". D9 matches no asset and adds none, so the count stays 3.
                File.WriteAllText(Path.Combine(folder, "a.xml"), string.Format(rowset, "<z:row ExternalID='D1' name='Lab%201' orgUnitPath='%2FStudents' notes=''/><z:row ExternalID='D9' name='Stranger'/>"));
                File.WriteAllText(Path.Combine(folder, "b.xml"), string.Format(rowset, "<z:row ExternalID='D2' name='Lab 2' orgUnitPath='/Staff' notes='new%20screen'/>"));
                // c.xml leaves its z:row unclosed, so the file does not parse and D3 keeps its
                // title.
                File.WriteAllText(Path.Combine(folder, "c.xml"), string.Format(rowset, "<z:row ExternalID='D3' name='Lab 3'>"));

                AssetConverter<object, object>.ImportFromFile(census.Session, 0, 0);

                Assert.Equal("Lab 1|/Students|kept|11", census.Sql("Project_2", "SELECT tTitle || '|' || Organizational_Unit || '|' || Notes || '|' || Source_Type FROM tblDts WHERE nID = 1"));
                Assert.Equal("Lab 2|/Staff|new screen", census.Sql("Project_2", "SELECT tTitle || '|' || Organizational_Unit || '|' || Notes FROM tblDts WHERE nID = 2"));
                Assert.Equal("CB 3", census.Sql("Project_2", "SELECT tTitle FROM tblDts WHERE nID = 3"));
                Assert.Equal(3L, census.Sql("Project_2", "SELECT COUNT(*) FROM tblDts"));
                // Only c.xml remains, so the files that were read have been removed.
                Assert.Equal("c.xml", Path.GetFileName(Directory.GetFiles(folder).Single()));
                // The folder lives in the shared binaries directory, so the leftover file is
                // removed to keep it out of later tests.
                File.Delete(Path.Combine(folder, "c.xml"));
            }
        }
    }
}
