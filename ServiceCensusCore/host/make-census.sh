#!/usr/bin/env bash
# Makes a census for trying the web app: 005's census (projects 1 "Import Rules" = the configuration items, 2 "Assets",
# 3 "Users"; the service user "service"; the locations 1 USA and 2 USA\Springfield; its import rules 1-5, rule 5 the
# MS-Graph rule that reads the stand-in Graph server on port 8089) with
#   census users admin (password admin) and ann (e-mail ann@example.org); user records 1 Ann Lee (student, lunch ID L-1001)
#     and 2 Bob Ray (teacher) in Users;
#   the asset types (choices of field 60) 100 Laptop, 101 Tablet, 7207 Container; assets 1 SN-1/TAG-1 and 2 SN-2/TAG-2
#     (laptops in Springfield), 3 SN-3/TAG-3 (a tablet allocated to Ann, waiting for her to accept it: UIDAcceptAsset u-3)
#     and 4 SN-4/TAG-4 (a tablet in USA), all checked in (Status 1) but 3;
#   stored query 1 "All assets" (layout 1: ID, title, serial number, tag, type, class; sort 1: serial number), web view 1
#     of Assets (its FieldSQL and FieldSQLResult), rule 1 of Assets (sets Notes to "Checked by rule 1");
#   configuration item 6 "Outlook mail" (a mail integration: MailClientID, MailSecret, TenantID);
#   the settings PublicURL (http://127.0.0.1:PORT/), AzureEnabled 1 and CensusUserNamePolicy "edu";
#   the Google integration, rule 7 (below).
#
#   make-census.sh CENSUSDIR [PORT]     (after dotnet build Census.slnx; PORT is the web app's, default 8080)
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
root="$(cd "$here/../.." && pwd)"
[ $# -ge 1 ] || { echo "usage: $0 CENSUSDIR [PORT]" >&2; exit 2; }
bash "$root/RecordImporter/example/make-census.sh" "$1" > /dev/null
census="$(cd "$1" && pwd)"; port="${2:-8080}"
sqlite3 "$census/Users.db" <<SQL
INSERT INTO tblUser (nID, tUserName, tPassword, Accessible_To, tEmailName) VALUES (2, 'admin', 'YWRtaW4=', 'All', 'admin@example.org'), (3, 'ann', 'YW5u', 'All', 'ann@example.org');
SQL
sqlite3 "$census/Licenses.db" <<SQL
INSERT INTO tblSettings (nID, tValue) VALUES (130, 'http://127.0.0.1:$port/'), (150, '1'), (151, 'edu');
SQL
sqlite3 "$census/Project_3.db" <<SQL
INSERT INTO tblDts (nID, tTitle, First_Name, Last_Name, Email, LogonName, ExternalID, Lunch_ID, Grade_Level, Category, Location) VALUES
 (1, 'Ann Lee', 'Ann', 'Lee', 'ann@example.org', 'ann', 'E-1', 'L-1001', '7', 6, 2), (2, 'Bob Ray', 'Bob', 'Ray', 'bob@example.org', 'bob', 'E-2', '', '', 1, 1);
SQL
sqlite3 "$census/Project_2.db" <<SQL
UPDATE tblFields SET tChoices = '100|Laptop;101|Tablet;7207|Container' WHERE nID = 60;
INSERT INTO tblDts (nID, tTitle, Serial_Number, Asset_Tag, AssetType, Asset_Location, Status, Allocated_To_Person, UIDAcceptAsset, Model, Manufacturer, Asset_Class_ID) VALUES
 (1, 'Laptop 1', 'SN-1', 'TAG-1', 100, 2, 1, NULL, NULL, 'X1', 'Lenovo', 1), (2, 'Laptop 2', 'SN-2', 'TAG-2', 100, 2, 1, NULL, NULL, 'X1', 'Lenovo', 1),
 (3, 'Tablet 3', 'SN-3', 'TAG-3', 101, 2, 2, 1, 'u-3', 'iPad', 'Apple', 1), (4, 'Tablet 4', 'SN-4', 'TAG-4', 101, 1, 1, NULL, NULL, 'iPad', 'Apple', 1);
INSERT INTO tblSystemCustomQueries (nID, tCaption, nDefaultSort, nDefaultLayout, tWhere) VALUES (1, 'All assets', 1, 1, '[tblDts].[AssetType] <> 7207');
INSERT INTO tblListLayouts (nLayoutID, nOrder, nFieldID, tTitle, nWidth, nAlign) VALUES (1, 1, 1, '', 10, 3), (1, 2, 2, 'Name', 30, 1), (1, 3, 3, '', 20, 1), (1, 4, 4, '', 20, 1), (1, 5, 60, 'Type', 10, 2), (1, 6, 165, '', 10, 2);
INSERT INTO tblListSorts (nSortID, nOrder, nFieldID, bDescending) VALUES (1, 1, 3, 0);
INSERT INTO tblRuleActions (nRuleID, nOrder, nFieldID, tValue) VALUES (1, 1, 70, 'Checked by rule 1');
SQL
sqlite3 "$census/Project_1.db" <<SQL
INSERT INTO tblDts (nID, tTitle, MailClientID, MailSecret, TenantID) VALUES (6, 'Outlook mail', 'mail-client-1', 'bWFpbC1zZWNyZXQ=', 'contoso.example');
SQL
sqlite3 "$census/CensusWeb.db" <<SQL
INSERT INTO tblWebViews (nViewID, tViewName, nProjectID) VALUES (1, 'Asset card', 2);
INSERT INTO tblWebViewAttributes (nViewID, tAttribute, tValue) VALUES
 (1, 'FieldSQL', 'SELECT tTitle AS Name, Serial_Number AS Serial, Model FROM tblDts WHERE nID = %1'), (1, 'FieldSQLResult', '<asset name="[Name]" serial="[Serial]" model="[Model]"/>');
SQL
# The Google integration, rule 7 "Google Workspace" (users and Chromebooks of tenant my_customer; its devices' OU /Staff), with
# the token of stubs/GoogleServer/sample.json stored as GSuiteDataStore keeps it (issued now, valid for a year), its device
# mapping (AnnotatedAssetId to the tag, Notes, Model) and its groups (OU /Staff to Teachers, the Google group "Grade 3" to
# Students); the Assets query 101 "System: Active Google Devices"; the setting AuthenticationViaGoogle Yes.
token="{\"access_token\":\"ya29.stand-in-access-token\",\"token_type\":\"Bearer\",\"expires_in\":31536000,\"refresh_token\":\"refresh-1\",\"IssuedUtc\":\"$(date -u +%Y-%m-%dT%H:%M:%SZ)\"}"
sqlite3 "$census/Project_1.db" "INSERT INTO tblDts (nID, tTitle, SourceSystem, EntityType, Enabled, Interval, EntitiesToSynchronize, ClientID, SecretKey, TenantID, Source_Filter_1, Configuration)
 VALUES (7, 'Google Workspace', 3, 1, 1, 60, 'Users;Computers', 'google-client-1.apps.googleusercontent.com', 'google-secret', 'my_customer', '/Staff', '$token');"
sqlite3 "$census/Licenses.db" <<SQL
INSERT INTO tblFieldMap_ImpRule (nID, nFieldID, tExternalFieldName) VALUES (7, 4, 'AnnotatedAssetId'), (7, 70, 'Notes'), (7, 162, 'Model');
INSERT INTO tblGroupMap_ImpRule (nID, tExternalGroup, tInternalGroup) VALUES (7, '/Staff', 'Teachers'), (7, 'Grade 3', 'Students');
INSERT INTO tblSettings (nID, tValue) VALUES (200, 'Yes');
SQL
sqlite3 "$census/Project_2.db" "INSERT INTO tblSystemCustomQueries (nID, tCaption, tWhere) VALUES (101, 'System: Active Google Devices', '[Source_Type] = 3');"
echo "Census ready in $census"
