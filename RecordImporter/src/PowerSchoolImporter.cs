/*
 * Pulls district, school, staff and student records from a PowerSchool web service and feeds them
 * into the user import pipeline. Requests are sent as JSON GETs with a bearer token. Import reads
 * the district first and resolves or creates a matching organization. It then imports
 * district-office staff and pages through the schools; for each school it finds or builds a
 * location and imports that school's staff and active students. Each page of JSON is deserialized
 * and flattened into a DataTable, given default values on the shared import rule definition,
 * converted by PowerSchoolDataConverter and passed to the import rule. Student tables can also
 * receive extension fields, fetched one student at a time and driven by mappings whose external
 * names start with "EXT.". TestPowerSchoolExtensions and GetStudentCount only log what they find
 * and close the session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using VNDBUtils;
using MqCenCore;
using MqUtilsNET;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using RecordImporter.Entities.PowerSchool;

namespace RecordImporter
{

    /// <summary>
    /// Holds the session, import rule and token for one importer instance. Running totals and the
    /// cached extension list live on the instance, so they carry over between calls on the same
    /// object.
    /// </summary>
    class PowerSchoolImporter
    {
        /// <summary>
        /// Used for organization, location and settings lookups, passed to the data converter, and
        /// closed by the test and count methods.
        /// </summary>
        private MqCensusSessionCore _session;
        /// <summary>
        /// Its ImpRuleDefinition supplies ServiceURL, MappedFields and the default values that
        /// every staff and student batch sets. Because those batches share it, the staff and
        /// student imports call Reset before starting their pages.
        /// </summary>
        private UserImportRule _importRule;
        /// <summary>
        /// Incremented only after ImportStudents finishes all pages for a school without throwing.
        /// Import logs the total at the end.
        /// </summary>
        private int _totalStudents = 0;
        /// <summary>
        /// Incremented only after ImportStaff finishes all pages for one school or the district
        /// office without throwing.
        /// </summary>
        private int _totalStaff = 0;
        /// <summary>
        /// Once true, GetExtensionsFromMappings returns the cached _extensions without rescanning
        /// the mappings, even if the mappings change later.
        /// </summary>
        private bool _extensionsRetreived = false;
        /// <summary>
        /// Marks mapped external field names that hold extension data, written as EXT.table.field.
        /// The StartsWith checks are case-sensitive, so a name starting "ext." is not treated as an
        /// extension.
        /// </summary>
        const string EXTENSION_PREFIX = "EXT.";
        /// <summary>
        /// Sent as "Bearer &lt;token&gt;" on every request built by GetHttpClient.
        /// </summary>
        private string _authToken = "";
        /// <summary>
        /// Comma-separated list of distinct extension table names. It is empty when no mapping uses
        /// the prefix.
        /// </summary>
        private string _extensions = "";
        /// <summary>
        /// Only stores its arguments. No request is made until one of the public methods runs.
        /// </summary>
        public PowerSchoolImporter(UserImportRule importRule, MqCensusSessionCore session, string authToken)
        {
            _session = session;
            _importRule = importRule;
            _authToken = authToken;
        }

        /// <summary>
        /// For testing only
        /// Hits PowerSchool to see what extensions are available and what their values are
        /// </summary>
        /// <returns></returns>
        public async Task TestPowerSchoolExtensions()
        {
            // Any exception, including the one thrown for a failed student request, is logged here
            // and ends the test. CloseSession is then not reached.
            try
            {
                using HttpClient client = GetHttpClient();
                // The definition is initialized before any default values are added to it further
                // down.
                _importRule.ImpRuleDefinition.InitializeImport(true);
                PowerSchoolDistrictDetail district = null;
                PowerSchoolDistrictContainer districtContainer;
                // A relative path resolved against the BaseAddress built from ServiceURL; the
                // trailing "?" adds an empty query.
                string strQuery = "ws/v1/district?";
                MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery, MqEventLog.EventLogLevel.INFO, "TestPowerSchoolExtensions");
                using (HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false))
                {
                    // A failed district request is not treated as an error. The district simply
                    // stays null and students get no organization default.
                    if (response.IsSuccessStatusCode)
                    {
                        string districtString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + districtString);
                        districtContainer = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
                        if (districtContainer != null)
                        {
                            district = districtContainer.district;
                        }
                    }
                }
                // Now look for students
                strQuery = "ws/v1/district/school?pagesize=5&page=1";
                // Only the first page of five schools is read. This method samples data rather
                // than walking every page.
                MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery);
                using (HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        string schoolsString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsString);
                        PowerSchoolSchoolContainer schoolContainer = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
                        if (schoolContainer != null)
                        {
                            if (schoolContainer.schools.school == null)
                            {
                                MqEventLog.LogInformation("PowerSchoolImporter.Import got no schools");
                            }
                            else
                            {
                                foreach (PowerSchoolSchoolDetail school in schoolContainer.schools.school)
                                {
                                    // Asks each school for just its first ten students with
                                    // enroll_status A, with the same expansions that
                                    // ImportStudents uses.
                                    strQuery = "ws/v1/school/" + school.id + "/student?q=school_enrollment.enroll_status==A&pagesize=10&page=1&expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch";
                                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery);
                                    using (HttpResponseMessage responseStudents = await client.GetAsync(strQuery).ConfigureAwait(false))
                                    {
                                        if (responseStudents.IsSuccessStatusCode)
                                        {
                                            string studentString = await responseStudents.Content.ReadAsStringAsync();
                                            MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + studentString, MqEventLog.EventLogLevel.INFO, "TestPowerSchoolExtensions");
                                            PowerSchoolStudentContainer studentContainer = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);
                                            if (studentContainer != null)
                                            {
                                                List<PowerSchoolStudentDetail> students = studentContainer.students.student;
                                                if (students == null)
                                                {
                                                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got no students");
                                                }
                                                else
                                                {
                                                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got " + students.Count + " students");
                                                    // The flag is set before Convert so it applies to
                                                    // this conversion of the nested student objects.
                                                    ImportToDataTableConverter importConverter = new ImportToDataTableConverter();
                                                    importConverter.ConvertPropertiesInLowerLevels = true;
                                                    DataTable dataTable = importConverter.Convert(students, _importRule.ImpRuleDefinition);
                                                    if (district != null)
                                                    {
                                                        // Here the organization default is the district
                                                        // name, whereas ImportStudents uses the numeric
                                                        // district ID.
                                                        _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, district.name);
                                                    }
                                                    _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Students).ToString());
                                                    // Extension values are written into the table before
                                                    // conversion so that the mapped EXT columns exist
                                                    // and hold values when ConvertAll reads them.
                                                    await AddExtensionData(dataTable, UserAccount.CategoryEnum.Students);
                                                    PowerSchoolDataConverter converter = new PowerSchoolDataConverter();
                                                    // A null location is passed because the test run
                                                    // builds no school locations.
                                                    converter.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, null);
                                                    // The converted rows are logged against the users
                                                    // project instead of imported; nothing in this
                                                    // method calls Import.
                                                    LogTestDetails(dataTable, _importRule.ImpRuleDefinition.MappedFields, _session.Projects.Get(VNProject.ProjTemplate.Users));
                                                    dataTable = null;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A failed student page stops the test for all
                                            // remaining schools, because the catch below ends the
                                            // method.
                                            throw new Exception(responseStudents.StatusCode.ToString());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Closes the session only when every request above completed without throwing.
                _session.CloseSession();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Counts the students of each school, optionally filtered by a query, and logs the totals
        /// </summary>
        /// <param name="conditionsQuery"></param>
        /// <returns></returns>
        public async Task GetStudentCount(string conditionsQuery)
        {
            // Gathers one line per school, such as "3) Some School = 230", for the final warning
            // log.
            string logResults = "";
            int districtCount = 0;
            using HttpClient client = GetHttpClient();
            // The district response only gates the count. If it fails or deserializes to null,
            // nothing is counted and the method goes straight to CloseSession.
            string strQuery = "ws/v1/district?";
            MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery, MqEventLog.EventLogLevel.INFO, "GetStudentCount");
            using (HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false))
            {
                // There is no catch in this method. Any exception reaches the caller, and
                // CloseSession is then skipped.
                if (response.IsSuccessStatusCode)
                {
                    string districtString = await response.Content.ReadAsStringAsync();
                    MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + districtString, MqEventLog.EventLogLevel.INFO, "GetStudentCount");
                    PowerSchoolDistrictContainer districtContainer = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
                    if (districtContainer != null)
                    {
                        // Only the first page of up to 100 schools is counted.
                        strQuery = "ws/v1/district/school?pagesize=100&page=1";
                        MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery, MqEventLog.EventLogLevel.INFO, "GetStudentCount");
                        using (HttpResponseMessage responseSchools = await client.GetAsync(strQuery).ConfigureAwait(false))
                        {
                            if (responseSchools.IsSuccessStatusCode)
                            {
                                string schoolsString = await responseSchools.Content.ReadAsStringAsync();
                                MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsString, MqEventLog.EventLogLevel.INFO, "GetStudentCount");
                                PowerSchoolSchoolContainer schoolContainer = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
                                if (schoolContainer != null)
                                {
                                    if (schoolContainer.schools.school == null)
                                    {
                                        MqEventLog.LogInformation("PowerSchoolImporter.Import got no schools");
                                    }
                                    else
                                    {
                                        // A 1-based position used only to number the lines in
                                        // logResults.
                                        int schoolCount = 0;
                                        foreach (PowerSchoolSchoolDetail school in schoolContainer.schools.school)
                                        {
                                            int countPerSchool = 0;
                                            int intCurrentPage = 0;
                                            bool boolMoreRecords = true;
                                            schoolCount += 1;
                                            MqEventLog.LogInformation("Getting Students for " + school.name);
                                            // Pages until a response carries a null student list.
                                            // For example, 230 students give pages of 100, 100 and
                                            // 30; page 4 returns no list, so the count is 230.
                                            while (boolMoreRecords)
                                            {
                                                intCurrentPage += 1;
                                                strQuery = "ws/v1/school/" + school.id + "/student?pagesize=100&page=" + intCurrentPage;
                                                // The caller's condition is appended as given, so it
                                                // must already be written in the service's query
                                                // syntax and be URL-safe.
                                                if (!String.IsNullOrEmpty(conditionsQuery))
                                                {
                                                    strQuery = strQuery + "&q=" + conditionsQuery;
                                                }
                                                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery, MqEventLog.EventLogLevel.INFO, "GetStudentCount");
                                                using (HttpResponseMessage responseStudents = await client.GetAsync(strQuery).ConfigureAwait(false))
                                                {
                                                    // A successful response that deserializes to null
                                                    // neither adds to the count nor ends the loop.
                                                    if (responseStudents.IsSuccessStatusCode)
                                                    {
                                                        string studentString = await responseStudents.Content.ReadAsStringAsync();
                                                        MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + studentString, MqEventLog.EventLogLevel.INFO, "GetStudentCount");
                                                        PowerSchoolStudentContainer studentContainer = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);
                                                        if (studentContainer != null)
                                                        {
                                                            List<PowerSchoolStudentDetail> students = studentContainer.students.student;
                                                            if (students == null)
                                                            {
                                                                boolMoreRecords = false;
                                                            }
                                                            else
                                                            {
                                                                countPerSchool += students.Count;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Aborts the whole count for every school and skips
                                                        // CloseSession, because nothing here catches it.
                                                        throw new Exception(responseStudents.StatusCode.ToString());
                                                    }
                                                }
                                            }
                                            // Written even for a school with zero students, so
                                            // each school on the page appears in the log.
                                            logResults = logResults + schoolCount + ") " + school.name + " = " + countPerSchool + "\r\n";
                                            districtCount += countPerSchool;
                                        }
                                    }
                                }
                                // Written once after all schools on the page, together with the
                                // query used and the district total.
                                MqEventLog.LogWarning("\r\nUsing query " + conditionsQuery + "\r\n\r\n" + logResults + "\r\nDistrict total = " + districtCount);
                            }
                        }
                    }
                }
            }
            // Reached only when no exception escaped the requests above.
            _session.CloseSession();
        }
        /// <summary>
        /// Primarily for testing
        /// </summary>
        /// <param name="dataTable"></param>
        /// <param name="mappedFields"></param>
        /// <param name="usersProject"></param>
        private void LogTestDetails(DataTable dataTable, List<MappedField> mappedFields, VNProject usersProject)
        {
            // 1-based row number used in the log heading for each student.
            int nStudent = 1;
            foreach (DataRow row in dataTable.Rows)
            {
                string results = "";
                foreach (DataColumn column in row.Table.Columns)
                {
                    string colName = column.ColumnName;
                    // Columns with no matching mapping are left out. With a null mapping list,
                    // each row logs just its heading.
                    if (mappedFields != null)
                    {
                        // Matches the column name to a mapping's external name, ignoring case. If
                        // several mappings match, the first one wins.
                        MappedField mf = mappedFields.FirstOrDefault(f => f.ExternalFieldName.Equals(colName, StringComparison.CurrentCultureIgnoreCase));
                        if (mf != null)
                        {
                            // Falls back to the bare field ID when the users project has no such
                            // field. Otherwise the label reads like "First Name-12".
                            string fieldName = mf.FieldID.ToString();
                            if (usersProject.Fields.Exists(mf.FieldID))
                            {
                                fieldName = ((DtsFieldDef)usersProject.Fields.GetField(mf.FieldID)).Caption + "-" + mf.FieldID;
                            }
                            // Produces lines such as "first_name (First Name-12) = Ann", reading
                            // the cell with VNDataRow.Get.
                            results += (colName + " (" + fieldName + ") = " + VNDataRow.Get(row, colName) + "\r\n");
                        }
                    }
                }
                MqEventLog.LogInformation("student " + nStudent + "\r\n" + results);
                nStudent++;
            }
        }
        public async Task Import()
        {
            // A failed school page is thrown and caught below. The rest of the import is then
            // skipped, including FinalizeImport.
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.Import: Getting schools, students and staff", MqEventLog.EventLogLevel.INFO, "Import");
                using HttpClient client = GetHttpClient();
                // Called once per run before any batch. FinalizeImport at the end closes the same
                // run.
                _importRule.ImpRuleDefinition.InitializeImport(true);
                PowerSchoolDistrictDetail district = null;
                PowerSchoolDistrictContainer districtContainer;
                string strQuery = "ws/v1/district?";
                MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict strQuery=" + strQuery, MqEventLog.EventLogLevel.INFO, "Import");
                using (HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false))
                {
                    // A failed district request does not stop the import. district stays null and
                    // AddDistrict then returns 0.
                    if (response.IsSuccessStatusCode)
                    {
                        string districtString = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("PowerSchoolImporter.GetDistrict districtString=" + districtString);
                        districtContainer = JsonConvert.DeserializeObject<PowerSchoolDistrictContainer>(districtString);
                        if (districtContainer != null)
                        {
                            district = districtContainer.district;
                        }
                    }
                }
                // Returns 0 when there is no district or the lookup fails. The student and staff
                // imports then add no organization default.
                int districtID = AddDistrict(district);
                // The organization is set on the definition even when districtID is 0.
                _importRule.ImpRuleDefinition.Organization = new OrganizationAccount(_session, districtID);
                // District-office staff are imported first, with a null school, which ImportStaff
                // turns into school id "0".
                if (ShouldImport(UserAccount.CategoryEnum.Staff))
                {
                    await ImportStaff(null, _importRule.ImpRuleDefinition, districtID, null);
                }
                else
                {
                    MqEventLog.LogWarning("Not importing district staff because the setting for what to import says not to");
                }
                // Now look for students
                int intCurrentPage = 0;
                bool boolMoreRecords = true;
                while (boolMoreRecords)
                {
                    intCurrentPage += 1;
                    strQuery = "ws/v1/district/school?pagesize=100&page=" + intCurrentPage;
                    MqEventLog.LogInformation("PowerSchoolImporter.Import strQuery=" + strQuery);
                    using (HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            string schoolsString = await response.Content.ReadAsStringAsync();
                            MqEventLog.LogInformation("PowerSchoolImporter.Import schoolsString=" + schoolsString);
                            PowerSchoolSchoolContainer schoolContainer = JsonConvert.DeserializeObject<PowerSchoolSchoolContainer>(schoolsString);
                            if (schoolContainer != null)
                            {
                                // A null school list marks the end of the data and stops the
                                // paging loop.
                                if (schoolContainer.schools.school == null)
                                {
                                    boolMoreRecords = false;
                                }
                                else
                                {
                                    MqEventLog.LogInformation("PowerSchoolImporter.Import got" + schoolContainer.schools.school.Count + "schools", MqEventLog.EventLogLevel.INFO, "Import");
                                    foreach (PowerSchoolSchoolDetail school in schoolContainer.schools.school)
                                    {
                                        // May return null when no match exists and the school has
                                        // no physical address. The school's students then get a
                                        // null location and its staff get no location default.
                                        VNLocation schoolLocation = AddLocation(school);
                                        // AdministrativeGroup is checked here, but ShouldImport
                                        // treats it the same as Staff.
                                        if (ShouldImport(UserAccount.CategoryEnum.AdministrativeGroup))
                                        {
                                            await ImportStaff(school, _importRule.ImpRuleDefinition, districtID, schoolLocation);
                                        }
                                        else
                                        {
                                            MqEventLog.LogWarning("Not importing staff from " + school.name + " because the setting for what to import says not to");
                                        }
                                        // The staff import for a school always finishes before its
                                        // student import starts.
                                        if (ShouldImport(UserAccount.CategoryEnum.Students))
                                        {
                                            await ImportStudents(school, _importRule.ImpRuleDefinition, districtID, schoolLocation);
                                        }
                                        else
                                        {
                                            MqEventLog.LogWarning("Not importing students from " + school.name + " because the setting for what to import says not to");
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Caught by the outer catch, which ends the import for all remaining
                            // pages.
                            throw new Exception(response.StatusCode.ToString());
                        }
                    }
                }
                // Runs only after every school page has been processed without an exception
                // reaching this level.
                _importRule.ImpRuleDefinition.FinalizeImport(1);
                // Both totals cover only the batches that completed, since a failed staff or
                // student import leaves its count out.
                MqEventLog.LogInformation("PowerSchool Importer - Total students found=" + _totalStudents + " and staff=" + _totalStaff, MqEventLog.EventLogLevel.INFO, "Import");


            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Resolves the district to an organization ID in this order: PowerSchool external ID, then
        /// exact name, then the configured default organization, then creating a new one. Returns 0
        /// for a null district or when an exception occurs before an ID is found.
        /// </summary>
        private int AddDistrict(PowerSchoolDistrictDetail district)
        {
            int districtID = 0;
            try
            {
                if (district != null)
                {
                    OrganizationCollection orgs = new OrganizationCollection(_session);
                    // The external ID lookup is skipped when the district has no uuid, so matching
                    // falls back to the name.
                    if (!String.IsNullOrEmpty(district.uuid))
                    {
                        OrganizationAccount org = orgs.FindWithExternalID_Powerschool(district.uuid);
                        if (org != null)
                        {
                            districtID = org.ID;
                        }
                    }
                    // A zero or negative ID from any earlier step counts as not found.
                    if (districtID <= 0)
                    {
                        if (orgs.Exists(district.name))
                        {
                            districtID = orgs.Get(district.name).ID;
                        }
                        else
                        {
                            // we have to keep the "+ New" line at the top, so check for an override
                            ConfigurationItem config = new ConfigurationItem(_session) { ID = (int)ConfigurationItem.RecordIDs.Import };
                            // Reads the organization stored on the Import configuration record. A
                            // positive value is used instead of creating a new organization.
                            int defaultDistrictID = config.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Organization);
                            if (defaultDistrictID > 0)
                            {
                                districtID = defaultDistrictID;
                            }
                        }
                        // Reached when neither the name match nor the configured default gave a
                        // positive ID. The uuid and name are stored on the new organization, so
                        // the next run can find it by external ID.
                        if (districtID <= 0)
                        {
                            UserAccountBase ua = new UserAccountBase();
                            ua.ExternalID_PowerSchool = district.uuid;
                            ua.Name = district.name;
                            districtID = orgs.Create(ua);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error is logged and whatever ID was found so far is returned.
                MqEventLog.LogError(ex);
            }
            return districtID;
        }
        /// <summary>
        /// Finds the school's location, or builds a country, city and school chain for it. Returns
        /// null when nothing is found or built, or when an exception occurs.
        /// </summary>
        private VNLocation AddLocation(PowerSchoolSchoolDetail school)
        {
            VNLocation schoolLoc = null;
            try
            {
                // The Location field of the users project is passed to the search along with the
                // school name.
                Field schoolField = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);
                MqEventLog.LogInformation("looking for location " + school.name);
                VNLocation loc = _session.Locations.FindMatchOrCreateInLevel(school.name, null, schoolField, false);
                if (loc == null)
                {
                    MqEventLog.LogInformation("location not found, so create one");
                    // Without a physical address no chain is built, and the method returns null.
                    if (school.addresses != null && school.addresses.physical != null)
                    {
                        // find or add US country
                        string countryName = DefaultCountry();
                        // The country comes from DefaultCountry. SetParentID(0) places it at the
                        // top level, and the ID returned by Add becomes the city's parent.
                        VNLocation country = new VNLocation(_session);
                        country.ShortName = countryName;
                        country.Level = VNLocation.LevelEnum.Country;
                        country.Status = Role.Status.Active;
                        country.SetParentID(0);
                        int countryID = country.Add();
                        // find or add city
                        VNLocation city = new VNLocation(_session);
                        // The city name comes from the school's physical address. The city is
                        // linked under the country by countryID.
                        city.ShortName = school.addresses.physical.city;
                        city.Level = VNLocation.LevelEnum.City;
                        city.Country = countryName;
                        city.Status = Role.Status.Active;
                        city.SetParentID(countryID);
                        int cityID = city.Add();
                        // find or add school
                        VNLocation newSchool = new VNLocation(_session);
                        // Carries both the country and city names as well as its parent city ID.
                        newSchool.ShortName = school.name;
                        newSchool.Level = VNLocation.LevelEnum.School;
                        newSchool.Country = countryName;
                        newSchool.City = school.addresses.physical.city;
                        newSchool.Status = Role.Status.Active;
                        newSchool.SetParentID(cityID);
                        int schoolID = newSchool.Add();
                        // The school location is read back only when Add returned a positive ID;
                        // otherwise null is returned.
                        if (schoolID > 0)
                        {
                            schoolLoc = _session.Locations.Get(schoolID);
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Found location " + loc.ID);
                    schoolLoc = loc;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return schoolLoc;

        }
        /// <summary>
        /// Always returns the same country name. AddLocation uses it for both the country level and
        /// the Country property of its children.
        /// </summary>
        public static string DefaultCountry()
        {
            return "USA";
        }
        /// <summary>
        /// Imports one school's students with enrollment status A, 100 per page, into the built-in
        /// Students group. Errors are logged and swallowed, so a failure here does not stop the
        /// caller from moving on to the next school.
        /// </summary>
        private async Task ImportStudents(PowerSchoolSchoolDetail school, ImportRule importRule, int districtID, VNLocation schoolLocation)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents: Getting Students", MqEventLog.EventLogLevel.INFO, "ImportStudents");
                // Called once per school before any pages, because staff imports use the same rule
                // between calls.
                _importRule.Reset();
                using HttpClient client = GetHttpClient();
                string strQuery;
                int studentCount = 0;
                int intCurrentPage = 0;
                bool boolMoreRecords = true;
                MqEventLog.LogInformation("Getting Students for " + school.name, MqEventLog.EventLogLevel.INFO, "ImportStudents");
                while (boolMoreRecords)
                {
                    intCurrentPage += 1;
                    // Filters on enroll_status A and asks for the expansions whose properties the
                    // converter reads.
                    strQuery = "ws/v1/school/" + school.id + "/student?q=school_enrollment.enroll_status==A&pagesize=100&page=" + intCurrentPage + "&expansions=demographics,addresses,phones,school_enrollment,contact,contact_info,initial_enrollment,schedule_setup,fees,lunch";
                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents strQuery=" + strQuery);
                    using (HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            string studentString = await response.Content.ReadAsStringAsync();
                            MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents studentString=" + studentString);
                            PowerSchoolStudentContainer studentContainer = JsonConvert.DeserializeObject<PowerSchoolStudentContainer>(studentString);
                            if (studentContainer != null)
                            {
                                List<PowerSchoolStudentDetail> students = studentContainer.students.student;
                                // A null student list is the end-of-data marker for this school.
                                if (students == null)
                                {
                                    boolMoreRecords = false;
                                }
                                else
                                {
                                    MqEventLog.LogInformation("PowerSchoolImporter.ImportStudents got" + students.Count + "students", MqEventLog.EventLogLevel.INFO, "ImportStudents");
                                    // Set to the current page's count, so each page overwrites it
                                    // rather than adding to it.
                                    _importRule.ImpRuleDefinition.TotalProcessed = students.Count;
                                    ImportToDataTableConverter importConverter = new ImportToDataTableConverter();
                                    importConverter.ConvertPropertiesInLowerLevels = true;
                                    DataTable dataTable = importConverter.Convert(students, _importRule.ImpRuleDefinition);
                                    // The organization default is added only for a positive
                                    // district ID, matching the 0 that AddDistrict returns on
                                    // failure.
                                    if (districtID > 0)
                                    {
                                        _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, districtID.ToString());
                                    }
                                    // The category default is set on every page, after that page's
                                    // table has been built by Convert.
                                    _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Students).ToString());
                                    // Runs before conversion so that the extension columns are
                                    // filled when ConvertAll and Import read the table.
                                    await AddExtensionData(dataTable, UserAccount.CategoryEnum.Students);
                                    PowerSchoolDataConverter powerSchoolConverter = new PowerSchoolDataConverter();
                                    // The school location is passed to the converter here, whereas
                                    // ImportStaff passes the location as a default value.
                                    powerSchoolConverter.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, schoolLocation);
                                    // Imports this page straight away. Earlier pages stay imported
                                    // even if a later page fails.
                                    _importRule.Import(dataTable, new string[] { UserGroup.BuiltinGroups.Students.Name });
                                    studentCount += students.Count;
                                }
                            }
                        }
                        else
                        {
                            // Caught below. studentCount is then not added to _totalStudents and
                            // SetLastRunData is skipped.
                            throw new Exception(response.StatusCode.ToString());
                        }
                    }
                }
                // Called on the importRule parameter once all pages are done, not on the
                // _importRule field.
                importRule.SetLastRunData(1);
                _totalStudents += studentCount;
                MqEventLog.LogInformation($"PowerSchoolImporter.ImportStudents found {studentCount} students at {school.name}", MqEventLog.EventLogLevel.INFO, "ImportStudents");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Imports staff for a school, or for the district office when school is null, 100 per
        /// page, into the built-in Teachers group. Errors are logged and swallowed, as in
        /// ImportStudents.
        /// </summary>
        private async Task ImportStaff(PowerSchoolSchoolDetail school, ImportRule importRule, int districtID, VNLocation schoolLocation)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolImporter.ImportStaff: Getting Staff", MqEventLog.EventLogLevel.INFO, "ImportStaff");
                _importRule.Reset();
                using HttpClient client = GetHttpClient();
                string strQuery;
                int staffCount = 0;
                int intCurrentPage = 0;
                bool boolMoreRecords = true;
                // A null school is sent as id "0" and labelled "district office" in the logs.
                string schoolID = "0";
                string schoolName = "district office";
                if (school != null)
                {
                    schoolID = school.id;
                    schoolName = school.name;
                }
                MqEventLog.LogInformation("Getting Staff for " + schoolName, MqEventLog.EventLogLevel.INFO, "ImportStaff");
                while (boolMoreRecords)
                {
                    intCurrentPage += 1;
                    // Requests the addresses, emails, phones and school_affiliations expansions
                    // for each staff member.
                    strQuery = "ws/v1/school/" + schoolID + "/staff?pagesize=100&page=" + intCurrentPage + "&expansions=addresses,emails,phones,school_affiliations";
                    MqEventLog.LogInformation($"PowerSchoolImporter.ImportStaff strQuery={strQuery}", MqEventLog.EventLogLevel.INFO, "ImportStaff");
                    using (HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            string staffString = await response.Content.ReadAsStringAsync();
                            MqEventLog.LogInformation($"PowerSchoolImporter.ImportStaff staffString={staffString}");
                            PowerSchoolStaffContainer staffContainer = JsonConvert.DeserializeObject<PowerSchoolStaffContainer>(staffString);
                            if (staffContainer != null)
                            {
                                List<PowerSchoolStaffDetail> staffs = staffContainer.staffs.staff;
                                // A null staff list ends the paging for this school.
                                if (staffs == null)
                                {
                                    boolMoreRecords = false;
                                }
                                else
                                {
                                    MqEventLog.LogInformation($"PowerSchoolImporter.ImportStaff got" + staffs.Count + "staffs", MqEventLog.EventLogLevel.INFO, "ImportStaff");
                                    // Holds only the current page's count, as in ImportStudents.
                                    _importRule.ImpRuleDefinition.TotalProcessed = staffs.Count;
                                    ImportToDataTableConverter importConverter = new ImportToDataTableConverter();
                                    importConverter.ConvertPropertiesInLowerLevels = true;
                                    DataTable dataTable = importConverter.Convert(staffs, _importRule.ImpRuleDefinition);
                                    if (districtID > 0)
                                    {
                                        _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Organization, districtID.ToString());
                                    }
                                    if (schoolLocation != null)
                                    {
                                        // Staff get their location as a default value holding the
                                        // school's full name. The district-office call passes no
                                        // location, so its staff get none.
                                        _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Location, GetSchoolFullName(schoolLocation));
                                    }
                                    // Every staff member is given the Staff category, whether they
                                    // come from the district office or from a school.
                                    _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Staff).ToString());
                                    PowerSchoolDataConverter powerSchoolConverter = new PowerSchoolDataConverter();
                                    // A null location is passed here because the location was
                                    // already supplied as a default value.
                                    powerSchoolConverter.ConvertAll(dataTable, _session, _importRule.ImpRuleDefinition, null);
                                    _importRule.Import(dataTable, new string[] { UserGroup.BuiltinGroups.Teachers.Name });
                                    staffCount += staffs.Count;
                                }
                            }
                        }
                        else
                        {
                            // Caught below, so this group's count is not added to _totalStaff.
                            throw new Exception(response.StatusCode.ToString());
                        }
                    }
                }
                importRule.SetLastRunData(1);
                _totalStaff += staffCount;
                MqEventLog.LogInformation($"PowerSchoolImporter.ImportStaff found {staffCount} staff at {schoolName}", MqEventLog.EventLogLevel.INFO, "ImportStaff");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Fills extension columns on a student table in place. Other categories are left
        /// untouched, and errors are logged without stopping the import.
        /// </summary>
        private async Task AddExtensionData(DataTable dataTable, UserAccount.CategoryEnum type)
        {
            try
            {
                string extensions = "";
                if (type == UserAccount.CategoryEnum.Students)
                {
                    // Returns the cached list after the first call, so the mappings are scanned
                    // only once per instance.
                    extensions = GetExtensionsFromMappings();
                    MqEventLog.LogInformation("AddExtensionData extensions=" + extensions, MqEventLog.EventLogLevel.INFO, "AddExtensionData");
                    // An empty list means no mapping uses the extension prefix, so no columns are
                    // added and no requests are made.
                    if (!String.IsNullOrEmpty(extensions))
                    {
                        // Adding here to allow mappings a place to find them in the data table
                        AddExtensionMappingColumnsToTable(dataTable);
                        // Find the external field name that is mapped to the studentID
                        List<MappedField> mappedFields = _importRule.ImpRuleDefinition.MappedFields;
                        // Finds the mapping whose target is the PowerSchool external ID field. Its
                        // external column supplies the student ID used in each request. Without
                        // it, the extension columns are added but stay empty.
                        MappedField mf = mappedFields.Where(f => f.FieldID == UserAccount.DtsFields.ExternalID_PowerSchool.ID).FirstOrDefault();
                        if (mf != null)
                        {
                            foreach (DataRow row in dataTable.Rows)
                            {
                                string studentIDString = MqCenUtils.IfNull(row[mf.ExternalFieldName]);
                                // Empty and non-numeric IDs are skipped. For example, "12345" is
                                // fetched, while "" or "A12" is not.
                                if (studentIDString != "" && MqCenUtils.IsNumeric(studentIDString))
                                {
                                    // One request per row, awaited one after another, so a page of
                                    // 100 students makes 100 extra calls.
                                    await FillStudentExtensions(MqCenUtils.IfNullL(studentIDString), row, extensions);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Collects the distinct table part of every EXT mapping and caches it as a comma-separated
        /// string for the extensions query parameter.
        /// </summary>
        private string GetExtensionsFromMappings()
        {
            string retVal = "";
            try
            {
                if (!_extensionsRetreived)
                {
                    List<string> extensions = new List<string>();
                    foreach (MappedField mf in _importRule.ImpRuleDefinition.MappedFields)
                    {
                        if (mf.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
                        {
                            string extName = "";
                            // "EXT.tbl.fld" splits into "EXT", "tbl" and "fld"; index 1 is the
                            // table name.
                            string[] attributes = mf.ExternalFieldName.Split(('.'));
                            if (attributes.Length >= 2)
                            {
                                extName = attributes[1];
                                // Two fields on the same table give one entry. For example,
                                // "EXT.a.x" and "EXT.a.y" yield just "a".
                                if (!String.IsNullOrEmpty(extName) && !extensions.Exists(x => x == extName))
                                {
                                    MqEventLog.LogInformation("Adding extension " + extName, MqEventLog.EventLogLevel.INFO, "GetExtensionsFromMappings");
                                    extensions.Add(extName);
                                }
                            }

                        }
                    }
                    if (extensions.Count > 0)
                    {
                        // With tables a and b this gives "a,b"; with none, retVal stays empty.
                        retVal = String.Join(",", extensions);
                    }
                    // Even an empty result is cached, so later calls also skip the scan.
                    _extensions = retVal;
                    _extensionsRetreived = true;
                }
                MqEventLog.LogInformation("GetExtensionsFromMappings returning " + _extensions, MqEventLog.EventLogLevel.INFO, "GetExtensionsFromMappings");
            }
            catch (Exception ex)
            {
                // If an exception occurs before caching, the previous _extensions value is
                // returned and the scan is tried again next call.
                MqEventLog.LogError(ex);
            }
            return _extensions;
        }
        private void AddExtensionMappingColumnsToTable(DataTable dataTable)
        {
            try
            {
                // Find all the mappings with EXTENSION_PREFIX in the name. THe name will be in the form of prefix.tablename.fieldname
                foreach (MappedField mf in _importRule.ImpRuleDefinition.MappedFields)
                {
                    // Only EXT mappings get a column. Other mapped columns must already come from
                    // the converted student data.
                    if (mf.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
                    {
                        // Check table to see if that mapping exists i.e. ext.tablename.fieldname
                        if (!dataTable.Columns.Contains(mf.ExternalFieldName))
                        {
                            MqEventLog.LogInformation("Adding extension column " + mf.ExternalFieldName, MqEventLog.EventLogLevel.INFO, "AddExtensionMappingColumnsToTable");
                            DataColumn column = new DataColumn(mf.ExternalFieldName);
                            column.DataType = typeof(string);
                            // A new column starts with DBNull in every existing row until
                            // FillStudentExtensions writes a value.
                            dataTable.Columns.Add(column);
                        }
                    }                    
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Fetches one student with the requested extensions and copies matching field values into
        /// that student's row. A failed request leaves the row unchanged without throwing.
        /// </summary>
        private async Task FillStudentExtensions(int studentID, DataRow row, string extensions)
        {
            try
            {
                using HttpClient client = GetHttpClient();
                // For example, ws/v1/student/123?extensions=a,b.
                string strQuery = "ws/v1/student/" + studentID + "?extensions=" + extensions;
                MqEventLog.LogInformation("PowerSchoolImporter.GetStudentExtensions strQuery=" + strQuery);
                using (HttpResponseMessage response = await client.GetAsync(strQuery).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        string studentStringWithExtensions = await response.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("studentStringWithExtensions=" + studentStringWithExtensions, MqEventLog.EventLogLevel.INFO, "FillStudentExtensions");
                        PowerSchoolStudentExt studentContainer = JsonConvert.DeserializeObject<PowerSchoolStudentExt>(studentStringWithExtensions);
                        // Every level down to the field list must be present. The response model
                        // holds a single table extension, so only one table's fields can be copied
                        // per student.
                        if (studentContainer != null && studentContainer.student._extension_data != null && studentContainer.student._extension_data._table_extension != null && studentContainer.student._extension_data._table_extension._field != null)
                        {
                            foreach (MappedField mf in _importRule.ImpRuleDefinition.MappedFields)
                            {
                                if (mf.ExternalFieldName.StartsWith(EXTENSION_PREFIX))
                                {
                                    string[] attributes = mf.ExternalFieldName.Split(('.'));
                                    // Mappings without both a table part and a field part are
                                    // skipped.
                                    if (attributes.Length >= 3) 
                                    {
                                        // The table name must match exactly, including case,
                                        // before any field is copied.
                                        if (string.Compare(attributes[1], studentContainer.student._extension_data._table_extension.name) == 0)
                                        {
                                            foreach (PowerSchoolExtensionField field in studentContainer.student._extension_data._table_extension._field)
                                            {
                                                if (string.Compare(attributes[2], field.name) == 0)
                                                {
                                                    // Writes into the column named after the full
                                                    // mapping, such as "EXT.a.x", which
                                                    // AddExtensionMappingColumnsToTable created.
                                                    row[mf.ExternalFieldName] = field.value;
                                                    MqEventLog.LogInformation($"Setting field {mf.ExternalFieldName} to {field.value} for student {studentID}", MqEventLog.EventLogLevel.INFO, "FillStudentExtensions");
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Reads the PowerSchool types-to-import multi-choice setting from the Import configuration
        /// record. "Students" enables students, and "Staff" enables both Staff and
        /// AdministrativeGroup. Any other type, a missing setting or an error gives false.
        /// </summary>
        private bool ShouldImport(UserAccount.CategoryEnum type)
        {
            bool retVal = false;
            try
            {
                ConfigurationItem ci = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.Import);
                MultiChoiceValues options = ci.GetFieldValueMC(ConfigurationItem.DtsFields.TypesToImport_PowerSchool);
                if (options != null)
                {
                    if (type == UserAccount.CategoryEnum.Students)
                    {
                        if (options.Values.Contains("Students"))
                        {
                            retVal = true;
                        }
                    }
                    else if (type == UserAccount.CategoryEnum.Staff || type == UserAccount.CategoryEnum.AdministrativeGroup)
                    {
                        if (options.Values.Contains("Staff"))
                        {
                            retVal = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return retVal;
        }
        /// <summary>
        /// Returns an empty string for a null location. Otherwise it returns the location's
        /// ResolveFullName(3), which ImportStaff uses as the location default.
        /// </summary>
        public static string GetSchoolFullName(VNLocation schoolLoc)
        {
            string schoolFullName = "";
            if (schoolLoc != null)
            {
                schoolFullName = schoolLoc.ResolveFullName(3);
            }
            return schoolFullName;
        }
        /// <summary>
        /// Builds a new client on each call; callers dispose it with using. Relative request paths
        /// follow standard Uri rules against BaseAddress, so a ServiceURL without a trailing "/"
        /// loses its last path segment.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            HttpClient client = new HttpClient();
            client.BaseAddress = new Uri(_importRule.ImpRuleDefinition.ServiceURL);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // TryAddWithoutValidation adds the header without format checks. An empty token still
            // sends the header as "Bearer " with nothing after it.
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", string.Format("Bearer {0}", _authToken));
            return client;
        }
    }
}
