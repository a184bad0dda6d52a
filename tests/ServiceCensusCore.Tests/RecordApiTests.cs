/*
 * Exercises the ServiceCore and Resources record endpoints over HTTP as a signed-in admin, and
 * reads the effects back straight from the census databases. Each test inserts its own assets into
 * Project_2, with distinct IDs and serials, so tests sharing the fixture leave one another's rows
 * alone. Asset inserts a row, Value reads one column back as a string, and Post serialises an
 * anonymous object to JSON and parses the JSON reply.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceCensusCore.Tests
{
    /// <summary>ServiceCore's record API against the running app, each test on assets of its own (the census's own are 1-4).</summary>
    [Collection("WebApp")]
    public class RecordApiTests
    {
        private readonly WebApp m_oApp;
        /// <summary>
        /// This client carries both the product logon cookies and an Azure AD sign-in. Tests use
        /// fresh clients to show what is refused when either one is missing.
        /// </summary>
        private readonly WebApp.Client m_oAdmin;

        public RecordApiTests(WebApp oApp)
        {
            m_oApp = oApp;
            m_oAdmin = oApp.NewClient("admin").SignIn("admin@example.org");
        }

        private void Asset(int iID, string sSerial, int iType = 101, int iStatus = 1, string sUID = null)
        {
            // Every asset is placed at Asset_Location 2, and its Asset_Tag is the serial prefixed
            // with T, so SN-C2 gets TSN-C2. A null sUID is stored as NULL.
            m_oApp.Sql("Project_2", "INSERT INTO tblDts (nID, tTitle, Serial_Number, Asset_Tag, AssetType, Asset_Location, Status, UIDAcceptAsset) VALUES (?, ?, ?, ?, ?, 2, ?, ?)",
                iID, "Asset " + iID, sSerial, "T" + sSerial, iType, iStatus, sUID);
        }

        private string Value(int iID, string sColumn)
        {
            // A column name cannot be a parameter, so it is spliced in between brackets. A missing
            // row gives null, which Convert.ToString turns into an empty string.
            return Convert.ToString(m_oApp.Sql("Project_2", "SELECT [" + sColumn + "] FROM tblDts WHERE nID = ?", iID));
        }

        private JObject Post(string sPath, object oRequest)
        {
            // JObject.FromObject keeps the anonymous object's property names as written, and the
            // endpoints read the JSON by those names.
            return JObject.Parse(m_oAdmin.Post(sPath, JObject.FromObject(oRequest).ToString()));
        }

        [Fact]
        public void FindRecordsByLocation_FindsTheValuesInTheLocation_AndStampsTheirAudit()
        {
            // Looks up four values by serial or by tag, within location 2 at level 2, with the
            // filter Status = 3.
            JObject oFound = Post("Resources/FindRecordsByLocation", new { UserName = "admin", ProjectName = "Assets", UniqueFieldValues = new[] { "SN-1", "TAG-2", "SN-4", "SN-9" },
                UniqueFieldNames = new[] { "Serial_Number", "Asset_Tag" }, WhereFilter = "Status = 3", Location = 2, LocationLevel = 2 });

            // Expected outcome: SN-1 and TAG-2 give records 1 and 2, SN-4 is listed as not found,
            // and SN-9 appears in NotAvaliableCollection.
            Assert.Equal("[1,2]|[\"SN-4\"]|[\"SN-9\"]", string.Join("|", new[] { "IdCollection", "NotFoundCollection", "NotAvaliableCollection" }.Select(k => oFound["Data"][k].ToString(Newtonsoft.Json.Formatting.None))));
            // Finding record 2 stamps its LastAudit.
            Assert.NotEqual("", Value(2, "LastAudit"));
            // A request with no values, field names, filter or location yields four error codes.
            Assert.Equal(4, Post("Resources/FindRecordsByLocation", new { UserName = "admin", ProjectName = "Assets" })["ErrorCodes"].Count());
            string sNoLogon = m_oApp.NewClient().Post("Resources/FindRecordsByLocation", JObject.FromObject(new { UserName = "admin", ProjectName = "Assets", UniqueFieldValues = new[] { "SN-1" },
                UniqueFieldNames = new[] { "Serial_Number", "Asset_Tag" }, WhereFilter = "Status = 3", Location = 2, LocationLevel = 2 }).ToString());
            // Without logon cookies, Result is false and Data is empty.
            Assert.Equal("False|", JObject.Parse(sNoLogon)["Result"] + "|" + JObject.Parse(sNoLogon)["Data"]);
        }

        [Fact]
        public void Add_AllocatesTheFreeAssetOfTheType_ThenCreatesOne_AndNeedsASignIn()
        {
            // Asset 20 is inserted with type 900.
            Asset(20, "SN-A1", 900);
            // Field 60 carries the asset type and field 151 the person to allocate to. USER is
            // replaced with that person on each call.
            string sAdd = "{\"FieldValues\":[{\"ID\":60,\"Value\":\"900\"},{\"ID\":151,\"Value\":\"USER\"}]}";

            Assert.Equal("20", m_oAdmin.Post("ServiceCore/Add?project=Assets", sAdd.Replace("USER", "2")));
            // Repeating the Add for person 2 returns asset 20 again rather than another record.
            // Person 1 then gets a newly created ID.
            Assert.Equal("20", m_oAdmin.Post("ServiceCore/Add?project=Assets", sAdd.Replace("USER", "2")));
            int iNew = int.Parse(m_oAdmin.Post("ServiceCore/Add?project=Assets", sAdd.Replace("USER", "1")));
            // Asset 20 ends up allocated to person 2 with status 2. The new record has type 900,
            // is allocated to person 1 and has status 2.
            Assert.Equal("2|2|900|1|2", Value(20, "Allocated_To_Person") + "|" + Value(20, "Status") + "|" + Value(iNew, "AssetType") + "|" + Value(iNew, "Allocated_To_Person") + "|" + Value(iNew, "Status"));
            // Users takes the same Add call, and field 2 is the name. Any ID but 0 passes.
            Assert.NotEqual("0", m_oAdmin.Post("ServiceCore/Add?project=Users", "{\"FieldValues\":[{\"ID\":2,\"Value\":\"Cid Moe\"}]}"));
            // The product cookies alone are not enough: without the Azure AD sign-in, the post
            // gets a 302 to signin-oidc.
            var oNotSignedIn = m_oApp.NewClient("admin");
            oNotSignedIn.Post("ServiceCore/Add?project=Assets", sAdd);
            Assert.Equal(302, oNotSignedIn.Status);
            Assert.StartsWith("/connect/signin-oidc?ReturnUrl=", oNotSignedIn.Location);
        }

        [Fact]
        public void AddMultiple_AddsOneAssetPerLine_AndReportsTheLinesOfAnUnknownType()
        {
            // Lines are split on newline and values on tab. UniqueFields says which field each
            // column fills: 3 for the serial, 4 for the tag.
            JObject oAdded = Post("ServiceCore/AddMultiple?project=Assets", new { CommonFieldVals = new[] { new { ID = 60, Value = "Tablet" } }, UniqueFields = new[] { 3, 4 }, UniqueFieldVals = "SN-M1\tTAG-M1\nSN-M2\tTAG-M2" });
            JObject oUnknown = Post("ServiceCore/AddMultiple?project=Assets", new { CommonFieldVals = new[] { new { ID = 60, Value = "Phone" } }, UniqueFields = new[] { 3 }, UniqueFieldVals = "SN-M3\nSN-M4" });

            Assert.True((bool)oAdded["Result"]);
            // The common value Tablet resolves to AssetType 101. The SQLite || operator checks
            // each serial and tag pair together.
            Assert.Equal(2L, m_oApp.Sql("Project_2", "SELECT COUNT(*) FROM tblDts WHERE AssetType = 101 AND Serial_Number || Asset_Tag IN ('SN-M1TAG-M1', 'SN-M2TAG-M2')"));
            // Phone matches no type, so each line fails on its own, with its value as FailedVals.
            Assert.Equal("SN-M3 No Asset Type found.|SN-M4 No Asset Type found.", string.Join("|", oUnknown["Data"]["Errors"].Select(e => e["FailedVals"] + " " + e["ErrorMsg"])));
        }

        [Fact]
        public void UpdateFields_DeleteBatch_AndUserConfirmation_ActOnTheRecordsGiven()
        {
            Asset(30, "SN-U1");
            Asset(31, "SN-U2");
            Asset(32, "SN-U3");

            // Field 70 is Notes, and it is written to both records in one call.
            Assert.True((bool)Post("ServiceCore/UpdateFields", new { ProjectID = 2, FieldValues = new[] { new { ID = 70, Value = "updated" } }, RecordIDs = new[] { 30, 31 } })["Result"]);
            Assert.True((bool)Post("ServiceCore/UserConfirmation", new { Project = "Assets", UserID = 1, RecordIDs = new[] { 30, 31 } })["Result"]);
            // Record 32 exists and is deleted. Records 98 and 99 each get their own error, and the
            // deletion of 32 still happens.
            JObject oDeleted = Post("ServiceCore/DeleteBatch", new { Project = "Assets", UserID = 1, RecordIDs = new[] { 32, 98, 99 } });

            Assert.Equal("updated|updated", Value(30, "Notes") + "|" + Value(31, "Notes"));
            // UserConfirmation stamps User_Confirmation.
            Assert.NotEqual("", Value(31, "User_Confirmation"));
            Assert.Equal("Record 98 does not exist.|Record 99 does not exist.", string.Join("|", oDeleted["ErrorCodes"].Select(e => e["ErrorMessage"])));
            Assert.Null(m_oApp.Sql("Project_2", "SELECT nID FROM tblDts WHERE nID = 32"));
            // An unknown ProjectID is reported in the first error code.
            Assert.Equal("The project 9 does not exist.", (string)Post("ServiceCore/UpdateFields", new { ProjectID = 9, FieldValues = new object[0], RecordIDs = new[] { 30 } })["ErrorCodes"][0]["ErrorMessage"]);
        }

        [Fact]
        public void AcceptAsset_ConfirmsTheAssetOfTheRequest_Once()
        {
            // Each asset gets its own acceptance UID.
            Asset(50, "SN-Q1", sUID: "u-50");
            Asset(51, "SN-Q2", sUID: "u-51");

            // The first accept of u-50 redirects to /Good. The second goes to the error page,
            // because accepting clears asset 50's UID and leaves 51's in place.
            m_oAdmin.Get("ServiceCore/AcceptAsset?RequestComplete=u-50");
            Assert.Equal("/Good", m_oAdmin.Location);
            m_oAdmin.Get("ServiceCore/AcceptAsset?RequestComplete=u-50");
            Assert.Equal("/connect/Error.html", m_oAdmin.Location);
            Assert.Equal("|u-51", Value(50, "UIDAcceptAsset") + "|" + Value(51, "UIDAcceptAsset"));
            Assert.NotEqual("", Value(50, "User_Confirmation"));
            // Good is served at the site root, while the other two pages resolve under /connect/.
            foreach (string sPage in new[] { "http://127.0.0.1:" + m_oApp.Port + "/Good", "Error.html", "Success.html" })
            {
                Assert.Contains("<html>", m_oAdmin.Get(sPage));
            }
        }

        [Fact]
        public void GetList_GivesTheLayoutsColumnsOfTheQuery_AndFindFirstTheRecordOfAKey()
        {
            JArray oList = JArray.Parse(m_oAdmin.Get("ServiceCore/GetList?project=Assets&QueryID=1"));
            JArray oTwo = JArray.Parse(m_oAdmin.Get("ServiceCore/GetList?project=Assets&QueryID=1&FieldTemplate=3&MaxRecords=2"));

            // List rows are keyed by the column display names, such as Serial Number and Asset
            // Tag.
            Assert.Contains(oList, r => (string)r["Serial Number"] == "SN-4" && (string)r["Asset Tag"] == "TAG-4" && (int)r["ID"] == 4);
            // FieldTemplate 3 keys the rows by field IDs 1, 2, 3, 4, 60 and 165, and MaxRecords 2
            // caps the row count. Any other count gives an empty join, which fails the assertion.
            Assert.Equal("1,2,3,4,60,165", string.Join(",", oTwo.Count == 2 ? ((JObject)oTwo[0]).Properties().Select(p => p.Name) : new string[0]));
            // An unknown QueryID gives an empty body.
            Assert.Equal("", m_oAdmin.Get("ServiceCore/GetList?project=Assets&QueryID=9"));
            // Get returns the record as an object keyed by field ID, and field 4 holds the tag.
            Assert.Equal("TAG-4", (string)JObject.Parse(m_oAdmin.Get("ServiceCore/Get/4?project=Assets"))["4"]);
            Assert.Equal("Ann Lee", (string)JObject.Parse(m_oAdmin.Get("ServiceCore/FindFirstUserInput?project=Users&matchKey=L-1001"))["2"]);
            // GetFromRequest reads the MatchKey from a JSON body and finds the Users record with
            // key 2.
            Assert.Equal("Bob Ray", (string)JObject.Parse(m_oAdmin.Post("ServiceCore/GetFromRequest?project=Users", "{\"MatchKey\":\"2\"}"))["2"]);
            // FindFirst with a numeric project and an unknown tag answers with the text Invalid
            // request.
            Assert.Equal("Invalid request", m_oAdmin.Post("ServiceCore/FindFirst?project=2", "{\"MatchKey\":\"TAG-404\"}"));
        }

        [Fact]
        public void CIOMultiple_ChecksOutSendsToRepairAndChecksIn_TheAssetsThatCan()
        {
            Asset(60, "SN-C1");
            Asset(61, "SN-C2", iStatus: 2);

            // CheckOption 2 checks out to person 2. Values can be serials or tags: TSN-C2 is asset
            // 61's tag, and asset 61 already has status 2. SN-C9 matches no asset.
            JObject oOut = Post("ServiceCore/CIOMultiple", new { Project = "Assets", UserID = 1, CheckOption = 2, Values = new[] { "SN-C1", "TSN-C2", "SN-C9" }, DoApply = 1, AllowAssign = 1, AllocatedTo = 2 });
            Assert.Equal("2|2", Value(60, "Status") + "|" + Value(60, "Allocated_To_Person"));
            // Option 3 on SN-C1 and option 1 on SN-C2 are checked by the status and allocation
            // asserts below.
            Post("ServiceCore/CIOMultiple", new { Project = "Assets", UserID = 1, CheckOption = 3, Values = new[] { "SN-C1" }, DoApply = 1 });
            Post("ServiceCore/CIOMultiple", new { Project = "Assets", UserID = 1, CheckOption = 1, Values = new[] { "SN-C2" }, DoApply = 1 });

            // Every value gets an entry prefixed with its outcome code, including the successful
            // SN-C1.
            Assert.Equal("CIO_CHECKED:SN-C1|ERR_ABLE:TSN-C2|ERR_EXISTS:SN-C9", string.Join("|", oOut["ErrorCodes"].Select(e => e["ErrorMessage"])));
            // After option 3, asset 60 has status 3 and no allocation. After option 1, asset 61
            // has status 1 and no allocation.
            Assert.Equal("3|0|1|0", Value(60, "Status") + "|" + Value(60, "Allocated_To_Person") + "|" + Value(61, "Status") + "|" + Value(61, "Allocated_To_Person"));
        }

        [Fact]
        public void AddListToContainer_MakesAContainerHoldingTheListedAssets()
        {
            Asset(70, "SN-K1");
            Asset(71, "SN-K2");

            Assert.True((bool)Post("ServiceCore/AddListToContainer", new { FieldValues = new[] { new { ID = 166, Value = "SN-K1\nTSN-K2\nSN-K9" }, new { ID = 155, Value = "Ship" } } })["Result"]);

            // The container is a new record in the same table, and asset 70's Container gives its
            // ID.
            int iContainer = int.Parse(Value(70, "Container"));
            Assert.Equal(Value(70, "Container"), Value(71, "Container"));
            Assert.Equal("7207|2|Ship", Value(iContainer, "AssetType") + "|" + Value(iContainer, "Track_As") + "|" + Value(iContainer, "ToDoActions"));
        }

        [Fact]
        public void DeviceMonitor_KeepsTheUser_AndTheLocationOnlyWhenItMovedMoreThan5Km()
        {
            Asset(80, "SN-D1");
            Func<decimal, decimal, string, JObject> fnReport = (dLat, dLong, sUser) => Post("ServiceCore/DeviceMonitor", new { Device = "SN-D1", User = sUser, LocationLatitude = dLat, LocationLongitude = dLong });

            // The first report sets the position.
            fnReport(39.7817m, -89.6501m, "ann");
            // From 39.7817,-89.6501 to 39.80,-89.65 the latitude moves 0.0183 degrees, about 2 km
            // at roughly 111 km per degree. That is under 5 km, so the position stays, but
            // Primary_User becomes the latest reporter.
            fnReport(39.80m, -89.65m, "bob");
            Assert.Equal("39.7817|-89.6501|bob", Value(80, "Location_Latitude") + "|" + Value(80, "Location_Longitude") + "|" + Value(80, "Primary_User"));
            // Moving about 2.1 degrees of latitude is well over 5 km, so the position is replaced.
            fnReport(41.88m, -87.63m, "bob");
            Assert.Equal("41.88|-87.63", Value(80, "Location_Latitude") + "|" + Value(80, "Location_Longitude"));
            Assert.Equal("Device with ID: SN-D9 does not exist.", (string)Post("ServiceCore/DeviceMonitor", new { Device = "SN-D9", User = "bob" })["ErrorCodes"][0]["ErrorMessage"]);
        }

        [Fact]
        public void GetData_ShowsTheOneRecordFoundThroughTheWebView_AndCountsSeveral()
        {
            Asset(90, "SN-G1");

            // The search ignores case: sn-g1 finds SN-G1 through fields 3 and 4. A single hit
            // returns its ID and the view's XML, and the empty model stays as an empty attribute.
            JObject oOne = Post("ServiceCore/GetData", new { ProjID = 2, ViewID = 1, Srch = "sn-g1", SrchFlds = new[] { 3, 4 } });
            // X1 in field 162 matches two records, so only the count comes back and xml is empty.
            JObject oTwo = Post("ServiceCore/GetData", new { ProjID = 2, ViewID = 1, Srch = "X1", SrchFlds = new[] { 162 } });

            Assert.Equal("1|90|<asset name=\"Asset 90\" serial=\"SN-G1\" model=\"\"/>", oOne["numRecsFound"] + "|" + oOne["id"] + "|" + oOne["xml"]);
            Assert.Equal("2|", oTwo["numRecsFound"] + "|" + oTwo["xml"]);
        }

        [Fact]
        public void ExecuteRuleActions_AndGetConfigurationSettings_ReadAndWriteTheRecord()
        {
            Asset(95, "SN-R1");

            // A request without logon cookies leaves Notes empty.
            m_oApp.NewClient().Get("ServiceCore/ExecuteRuleActions/95?project=Assets&ruleID=1");
            Assert.Equal("", Value(95, "Notes"));
            Assert.Equal("true", m_oAdmin.Get("ServiceCore/ExecuteRuleActions/95?project=Assets&ruleID=1"));
            // A rule run on a missing record still answers true.
            Assert.Equal("true", m_oAdmin.Get("ServiceCore/ExecuteRuleActions/99?project=Assets&ruleID=1"));
            // Reads fields 3 and 70 of record 95 back as ID=value pairs joined by semicolons.
            JObject oInfo = Post("Resources/GetConfigurationSettings", new { ProjectName = "Assets", RecordId = 95, fieldValues = new[] { new { ID = 3 }, new { ID = 70 } } });

            Assert.Equal("True|3=SN-R1;70=Checked by rule 1", oInfo["Result"] + "|" + oInfo["Data"]);
            Assert.False((bool)Post("Resources/GetConfigurationSettings", new { ProjectName = "Assets", RecordId = 0 })["Result"]);
        }
    }
}
