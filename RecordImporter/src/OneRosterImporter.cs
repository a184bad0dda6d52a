/*
 * Imports one rule's roster data. Import pages through the schools list, resolves or creates a
 * location for each school, and then, if the saved settings allow it, runs the staff and student
 * paging for that school. Each page becomes a DataTable, passes through OneRosterDataConverter,
 * and is handed to the wrapped rule's Import. The session, the rule, the token and the two running
 * totals are shared by all steps. InitializeImport runs before any page and FinalizeImport after
 * the last school, and each per-school step calls Reset before it starts.
 */
using System;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using RecordImporter.Entities.OneRoster;
using VNDBUtils;
using File = System.IO.File;

namespace RecordImporter
{
    /// <summary>
    /// Imports schools, then staff and students per school, from the rostering service in pages of
    /// 100, using one bearer token for every request.
    /// </summary>
    public class OneRosterImporter
    {
        private MqCensusSessionCore _session;
        private UserImportRule _importRule;
        /// <summary>
        /// Running totals across all schools, added to only when a school's paging ends without an
        /// exception.
        /// </summary>
        private int _totalStudents = 0;
        private int _totalStaff = 0;
        /// <summary>
        /// Sent by GetHttpClient on every request; an empty token is still sent as the bearer
        /// value.
        /// </summary>
        private string _authToken = "";

        /// <summary>
        /// Stores its arguments without checking them; a null rule or session fails only on first
        /// use inside Import.
        /// </summary>
        public OneRosterImporter(UserImportRule importRule, MqCensusSessionCore session, string authToken)
        {
            _session = session;
            _importRule = importRule;
            _authToken = authToken;
        }

        /// <summary>
        /// Exceptions are logged and not rethrown, so the returned task completes without fault
        /// even when a page request fails part way.
        /// </summary>
        public async Task Import()
        {
            try
            {
                MqEventLog.LogInformation("Getting schools, students and staff");
                // This client serves only the school pages; the staff and student steps each build
                // their own client with the same settings.
                using var client = GetHttpClient();
                string strQuery = "";
                // Import is initialized once here and finalized once after all schools, while each
                // per-school step resets the rule between them.
                _importRule.ImpRuleDefinition.InitializeImport(true);

                int intCurrentOffset = 0;
                bool boolMoreRecords = true;
                // Paging stops at a page that deserializes to null or has no or an empty school list.
                while (boolMoreRecords)
                {
                    // For the third page this is
                    // "ims/oneroster/v1p1/schools?limit=100&offset=200", resolved against the
                    // rule's service URL.
                    strQuery = "ims/oneroster/v1p1/schools?limit=100&offset=" + intCurrentOffset;

                    MqEventLog.LogInformation("strQuery=" + strQuery);

                    using var message = await client.GetAsync(strQuery).ConfigureAwait(false);

                    if (message.IsSuccessStatusCode)
                    {
                        var schoolsString = await message.Content.ReadAsStringAsync();

                        // The full response body is written to the event log for every page.
                        MqEventLog.LogInformation("schoolsString=" + schoolsString);

                        var OR_Schools = JsonConvert.DeserializeObject<OneRosterSchoolContainer>(schoolsString);
                        if (OR_Schools != null)
                        {
                            // If orgs itself is missing from the JSON, reading school throws, and
                            // the catch ends the whole import before FinalizeImport.
                            if (OR_Schools.orgs.school == null || OR_Schools.orgs.school.Count == 0)
                                boolMoreRecords = false;
                            else
                            {
                                MqEventLog.LogInformation("Got" + OR_Schools.orgs.school.Count + "schools");
                                foreach (var school in OR_Schools.orgs.school)
                                {
                                    // AddLocation can return null; the students step then passes
                                    // null to the converter, which skips location and teacher
                                    // rewriting.
                                    var schoolLocation = AddLocation(school);
                                    // ShouldImport reads the setting again for each school and
                                    // each category, so a setting changed mid-run affects later
                                    // schools.
                                    if (ShouldImport(UserAccount.CategoryEnum.Staff))
                                    {
                                        // Staff are imported before students for each school; both
                                        // run sequentially, so a school's pages are processed one
                                        // at a time.
                                        await ImportStaff(school, _importRule.ImpRuleDefinition, schoolLocation);
                                    }
                                    else
                                    {
                                        MqEventLog.LogWarning("Not importing staff from " + school.name + " because the setting for what to import says not to");
                                    }
                                    if (ShouldImport(UserAccount.CategoryEnum.Student))
                                    {
                                        await ImportStudents(school, _importRule.ImpRuleDefinition, schoolLocation);
                                    }
                                    else
                                    {
                                        MqEventLog.LogWarning("Not importing students from " + school.name + " because the setting for what to import says not to");
                                    }
                                }
                            }
                        }
                        else
                            boolMoreRecords = false;

                    }
                    else
                    {
                        // Any failed status ends paging of schools through the catch, so
                        // FinalizeImport is skipped.
                        throw new Exception(message.StatusCode.ToString());
                    }

                    // Offset advances by the page size, e.g. 0, 100, 200 for the first three
                    // pages.
                    intCurrentOffset = intCurrentOffset + 100;
                }
                // Reached only when school paging stops on an empty or null page; an error
                // anywhere above skips it.
                _importRule.ImpRuleDefinition.FinalizeImport(1);
                // These totals count only schools whose staff or student step finished; a school
                // that failed part way adds nothing.
                MqEventLog.LogInformation("Total students found=" + _totalStudents + " and staff=" + _totalStaff);
            }
            catch (Exception generalEx)
            {
                MqEventLog.LogError(generalEx);
            }


        }

        /// <summary>
        /// Returns the existing location matched by school name, or builds a country, city and
        /// school chain beneath it; returns null when the school has no metadata or the add fails.
        /// </summary>
        private VNLocation AddLocation(OneRosterSchoolDetail school)
        {
            VNLocation retLocation = null;
            try
            {
                // The Location field of the users project is passed to the lookup so the match
                // uses that field's location levels.
                var localizaitonField = _session.Projects.GetUsersProject().Fields
                    .GetField(UserAccount.DtsFields.Location);
                MqEventLog.LogInformation("looking for location " + school.name);
                // Lookup is by school name with no parent; a null result sends control to the
                // creation branch below.
                var existingLocation = _session.Locations.FindMatchOrCreateInLevel(
                    school.name, null, localizaitonField);
                if (existingLocation == null)
                {
                    MqEventLog.LogInformation("location not found, so create one");
                    // Without metadata there is no city to build, so nothing is created and null
                    // is returned.
                    if (school.metadata != null)
                    {
                        // Always "USA"; it becomes the country short name and the Country property
                        // of the city and school.
                        var country = DefaultCountry();
                        var countryLocation = new VNLocation(_session)
                        {
                            ShortName = country,
                            Level = VNLocation.LevelEnum.Country,
                            Status = Role.Status.Active
                        };
                        // Parent ID 0 places the country at the top level; each new level is added
                        // under the ID returned for the one above.
                        countryLocation.SetParentID(0);
                        // A fresh country and city are added each time a school is not found; no
                        // lookup of an existing country or city is made here.
                        var countryLocationID = countryLocation.Add();

                        var cityLocation = new VNLocation(_session)
                        {
                            ShortName = school.metadata.city,
                            Level = VNLocation.LevelEnum.City,
                            Country = country,
                            Status = Role.Status.Active
                        };
                        cityLocation.SetParentID(countryLocationID);
                        var cityLocationID = cityLocation.Add();
                        var newLocation = new VNLocation(_session)
                        {
                            ShortName = school.name,
                            Level = VNLocation.LevelEnum.School,
                            Country = country,
                            City = school.metadata.city,
                            Status = Role.Status.Active
                        };
                        newLocation.SetParentID(cityLocationID);
                        var newLocationID = newLocation.Add();

                        // Only a positive ID counts as success; any other value leaves retLocation
                        // null.
                        if (newLocationID > 0)
                        {
                            // The stored location is read back through the session instead of
                            // returning the object just built.
                            retLocation = _session.Locations.Get(newLocationID);
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Found location " + existingLocation.ID);
                    retLocation = existingLocation;
                }

            }
            catch (Exception generalEx)
            {
                MqEventLog.LogError(generalEx);
            }
            return retLocation;
        }

        /// <summary>
        /// Reads the multi-choice "types to import" setting; Staff and Teacher both map to the
        /// "Staff" choice. A missing setting or any error yields false.
        /// </summary>
        private bool ShouldImport(UserAccount.CategoryEnum type)
        {
            bool retVal = false;
            try
            {
                // The multi-choice values are compared with the literal texts "Students" and
                // "Staff", so the stored choice text must match exactly.
                var setting = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.MvWSISettings)
                    .GetFieldValueMC(ConfigurationItem.DtsFields.TypesToImport_OneRoster);
                if (setting != null)
                {
                    // Any category other than Student, Staff or Teacher falls through and returns
                    // false.
                    if (type == UserAccount.CategoryEnum.Student)
                    {
                        if (setting.Values.Contains("Students"))
                            retVal = true;
                    }
                    else if (type == UserAccount.CategoryEnum.Staff || type == UserAccount.CategoryEnum.Teacher)
                    {
                        if (setting.Values.Contains("Staff"))
                            retVal = true;
                    }
                }

            }
            catch (Exception generalEx)
            {
                MqEventLog.LogError(generalEx);
            }
            return retVal;
        }
        /// <summary>
        /// Public and static, so the country name can be read without an importer instance.
        /// </summary>
        public static string DefaultCountry()
        {
            return "USA";
        }
        /// <summary>
        /// The importRule argument is the definition wrapped by _importRule; rows are imported
        /// through _importRule, while only the last-run data is set on the argument.
        /// </summary>
        private async Task ImportStudents(OneRosterSchoolDetail school, ImportRule importRule, VNLocation schoolLocation)
        {
            try
            {
                MqEventLog.LogInformation("Getting Students");
                // Reset clears the rule's state so rows from the previous school or category do
                // not carry over.
                _importRule.Reset();

                // Each call makes and disposes its own client, built with the same base address
                // and token as the school client.
                using var client = this.GetHttpClient();
                int studentCount = 0;
                int intCurrentOffset = 0;

                bool boolMoreRecords = true;
                MqEventLog.LogInformation("Getting Students for " + school.name);
                while (boolMoreRecords)
                {
                    // For sourceId "s1" and the second page this is
                    // "ims/oneroster/v1p1/schools/s1/students?limit=100&offset=100".
                    string strQuery =
                        "ims/oneroster/v1p1/schools/" + school.sourceId + "/students?limit=100&offset=" + intCurrentOffset;
                    MqEventLog.LogInformation("strQuery=" + strQuery);

                    using var message = await client.GetAsync(strQuery).ConfigureAwait(false);

                    if (message.IsSuccessStatusCode)
                    {
                        var studentString = await message.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("studentString=" + studentString);


                        var OR_Students = JsonConvert.DeserializeObject<OneRosterStudentContainer>(studentString);
                        if (OR_Students != null)
                        {
                            // If users is missing from the JSON, this throws; the catch then skips
                            // SetLastRunData and the total for this school.
                            var students = OR_Students.users.student;
                            if (students == null || students.Count == 0)
                                boolMoreRecords = false;
                            else
                            {
                                MqEventLog.LogInformation("Got" + students.Count + "students");
                                // TotalProcessed holds only the current page's count, not a
                                // running total.
                                _importRule.ImpRuleDefinition.TotalProcessed = students.Count;
                                // A new converter is built for each page, so no converter state
                                // carries between pages.
                                ImportToDataTableConverter jsonToCSVConverter =
                                    new ImportToDataTableConverter()
                                    {
                                        ConvertPropertiesInLowerLevels = true
                                    };

                                // The rule definition is passed so the table's columns can follow
                                // the rule's mapping.
                                DataTable csv = jsonToCSVConverter.Convert(students, _importRule.ImpRuleDefinition);
                                // Rows on this page default to the Student category unless a
                                // mapped value supplies one.
                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Student).ToString());
                                OneRosterDataConverter converter = new OneRosterDataConverter();
                                converter.ConvertAll(csv, _session, _importRule.ImpRuleDefinition, schoolLocation);

                                // Every row on the page is imported into the built-in Students
                                // group.
                                _importRule.Import(csv, new string[] { UserGroup.BuiltinGroups.Students.Name });
                                // Counts students returned by the service for this school, not
                                // rows the rule actually saved.
                                studentCount += students.Count;
                            }
                        }
                        else
                            boolMoreRecords = false;

                    }
                    else
                    {
                        throw new Exception(message.StatusCode.ToString());
                    }

                    intCurrentOffset = intCurrentOffset + 100;
                }

                // Marks the rule's last run after all pages for this school; a failure inside the
                // loop skips it.
                importRule.SetLastRunData(1);
                // Added only after the loop ends normally, so a failed school contributes nothing
                // to the run total.
                _totalStudents += studentCount;
                MqEventLog.LogInformation("Found " + studentCount + " students at " + school.name);

            }
            catch (Exception generalEx)
            {
                MqEventLog.LogError(generalEx);
            }
        }

        /// <summary>
        /// Unlike the students step, this also handles a null school, though Import always passes a
        /// school.
        /// </summary>
        private async Task ImportStaff(OneRosterSchoolDetail school, ImportRule importRule, VNLocation schoolLocation)
        {
            try
            {
                MqEventLog.LogInformation("Getting Staff");
                _importRule.Reset();

                using var client = this.GetHttpClient();
                int staffCount = 0;
                int intCurrentOffset = 0;

                bool boolMoreRecords = true;
                // Without a school, staff are requested under school ID "0" and logged as the
                // district office.
                string schoolID = "0";
                string schoolName = "district office";
                if (school != null)
                {
                    schoolID = school.sourceId;
                    schoolName = school.name;
                }
                MqEventLog.LogInformation("Getting Staff for " + schoolName);
                while (boolMoreRecords)
                {

                    // Staff are read from the teachers endpoint; for sourceId "s1" on the first
                    // page this is "ims/oneroster/v1p1/schools/s1/teachers?limit=100&offset=0".
                    string strQuery =
                        "ims/oneroster/v1p1/schools/" + schoolID + "/teachers?limit=100&offset=" + intCurrentOffset;
                    MqEventLog.LogInformation("strQuery=" + strQuery);

                    using var message = await client.GetAsync(strQuery).ConfigureAwait(false);

                    if (message.IsSuccessStatusCode)
                    {
                        var staffString = await message.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("staffString=" + staffString);

                        var OR_Staffs = JsonConvert.DeserializeObject<OneRosterStaffContainer>(staffString);
                        if (OR_Staffs != null)
                        {
                            // A missing users object throws here, and the catch then skips
                            // SetLastRunData and this school's staff total.
                            var staffs = OR_Staffs.users.staff;
                            if (staffs == null || staffs.Count == 0)
                                boolMoreRecords = false;
                            else
                            {
                                MqEventLog.LogInformation("Got" + staffs.Count + "staffs");
                                // Like the students step, this holds only the current page's
                                // count.
                                _importRule.ImpRuleDefinition.TotalProcessed = staffs.Count;
                                ImportToDataTableConverter jsonToCSVConverter =
                                    new ImportToDataTableConverter()
                                    {
                                        ConvertPropertiesInLowerLevels = true
                                    };

                                DataTable csv = jsonToCSVConverter.Convert(staffs, _importRule.ImpRuleDefinition);
                                // Staff rows default to the Teacher category, which ShouldImport
                                // treats the same as Staff.
                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Teacher).ToString());
                                OneRosterDataConverter converter = new OneRosterDataConverter();
                                // Staff rows get no school location, so the converter leaves their
                                // location and teacher columns untouched.
                                converter.ConvertAll(csv, _session, _importRule.ImpRuleDefinition, null);
                                // Every row on the page is imported into the built-in Teachers
                                // group.
                                _importRule.Import(csv, new string[] { UserGroup.BuiltinGroups.Teachers.Name });

                                staffCount += staffs.Count;
                            }
                        }
                        else
                            boolMoreRecords = false;
                    }
                    else
                    {
                        throw new Exception(message.StatusCode.ToString());
                    }
                    intCurrentOffset = intCurrentOffset + 100;
                }

                // Set on the definition after every school's staff step, in addition to the
                // students step and the connector's own call.
                importRule.SetLastRunData(1);
                _totalStaff += staffCount;
                MqEventLog.LogInformation("Found " + staffCount + " staff at " + schoolName);

            }
            catch (Exception generalEx)
            {
                MqEventLog.LogError(generalEx);
            }
        }
        /// <summary>
        /// Builds a client rooted at the rule's service URL that requests JSON and sends the stored
        /// token as a bearer header; a new client is made for each call.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            var client = new HttpClient
            {
                BaseAddress = new Uri(_importRule.ImpRuleDefinition.ServiceURL)
            };
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The header is added without validation, so a token with unusual characters is sent
            // as given and an empty one is sent as "Bearer ".
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", $"Bearer {_authToken}");

            // The caller owns the client and disposes it through its using declaration.
            return client;
        }
    }
}
