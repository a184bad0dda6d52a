#!/usr/bin/env bash
# Makes a census for trying the imports: project 1 "Import Rules" (the configuration items), 2 "Assets" and
# 3 "Users"; the service user "service"; the locations USA and USA\Springfield; rule 1 "Excel users" and rule 2 "Excel assets" (both from Excel
# files, due every 60 minutes) with their column mappings, and the fixed mapping 46 of the Chrome device files;
# rule 3 "PowerSchool" (the stand-in server on port 8080 with its sample's client) and rule 4 "OneRoster" (port
# 8081), and the settings records 101 and 102 that ask both to import students and staff.
#
#   make-census.sh CENSUSDIR     (after dotnet build Census.slnx)
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
root="$(cd "$here/../.." && pwd)"
[ $# -eq 1 ] || { echo "usage: $0 CENSUSDIR" >&2; exit 2; }

mono "$root/CensusCore/example/bin/Debug/CensusExample.exe" --new-census "$1" service unused "Import Rules"
census="$(cd "$1" && pwd)"
sqlite3 "$census/Licenses.db" <<SQL
UPDATE tblProjects SET nTemplateID = 4 WHERE nID = 1;
INSERT INTO tblProjects (nID, tName, nTemplateID) VALUES (2, 'Assets', 2), (3, 'Users', 8);
INSERT INTO tblFieldMap_ImpRule (nID, nFieldID, tExternalFieldName, bCreateChoiceValIfMissing) VALUES
 (1, 61, 'Employee ID', 0), (1, 80, 'First Name', 0), (1, 81, 'Last Name', 0), (1, 82, 'Email', 0), (1, 84, 'Location', 0),
 (1, 69, 'Company', 1), (1, 85, 'Department', 1), (1, 86, 'Job Title', 1), (1, 90, 'Group', 0),
 (2, 61, 'Asset ID', 0), (2, 3, 'Serial', 0), (2, 2, 'Name', 0), (2, 60, 'Type', 0), (2, 4, 'Tag', 0);
INSERT INTO tblFieldMap_ImpRule (nID, nFieldID, tExternalFieldName) VALUES
 (3, 88, 'id'), (3, 80, 'name.first_name'), (3, 81, 'name.last_name'), (3, 82, 'contact_info.email'), (3, 82, 'emails.work_email'),
 (3, 83, 'student_username'), (3, 87, 'school_affiliations.school_affiliation.type'), (3, 70, 'EXT.u_student_ext.locker'),
 (3, 84, 'school_enrollment.school_id'), (3, 89, 'EXT.u_student_ext.homeroom_teacher'),
 (4, 61, 'sourceId'), (4, 80, 'givenName'), (4, 81, 'familyName'), (4, 82, 'email'), (4, 83, 'username'), (4, 84, 'schoolSourceId');
INSERT INTO tblFieldMap_ImpRule (nID, nFieldID, tExternalFieldName, tInternalFieldName) VALUES
 (46, 2, 'name', 'tTitle'), (46, 71, 'orgUnitPath', 'Organizational_Unit'), (46, 70, 'notes', 'Notes');
SQL
sqlite3 "$census/Users.db" "INSERT INTO Location (nID, tName, tShortName, nLevel, nParentID, nStatus, tCountry, tCity) VALUES (1, 'USA', 'USA', 1, 0, 1, 'USA', ''), (2, 'USA\\Springfield', 'Springfield', 3, 1, 1, 'USA', 'Springfield');"
for p in 1 2 3; do [ -s "$census/Project_$p.db" ] || sqlite3 "$census/Project_$p.db" < "$root/CensusCore/db/Dat.sql"; done
sqlite3 "$census/Project_1.db" <<SQL
INSERT INTO tblDts (nID, tTitle, SourceSystem, EntityType, Enabled, Interval) VALUES (1, 'Excel users', 1, 1, 1, 60), (2, 'Excel assets', 1, 0, 1, 60);
INSERT INTO tblDts (nID, tTitle, SourceSystem, EntityType, Enabled, Interval, ServiceURL, ClientID, SecretKey) VALUES
 (3, 'PowerSchool', 5, 1, 1, 60, 'http://127.0.0.1:8080', 'ps-demo-client', 'ps-demo-secret'), (4, 'OneRoster', 4, 1, 1, 60, 'http://127.0.0.1:8081', 'or-demo-client', 'or-demo-secret');
INSERT INTO tblDts (nID, tTitle, TypesToImport_OneRoster, TypesToImport_PowerSchool) VALUES (101, 'MvWSI settings', 'Students;Staff', NULL), (102, 'Import settings', NULL, 'Students;Staff');
SQL
echo "Census ready in $census; rule 1 reads the files in $census/Files_1/ImportFiles/1, rule 2 those in $census/Files_1/ImportFiles/2"
# Rule 5 "Azure": an MS-Graph rule (users, then Intune and Entra ID computers) reading the stand-in Graph server on port
# 8089 (stubs/GraphServer/sample.json) with the app-only token MSAuth/SetupAuthentication would store, valid for a year;
# its user mapping (the Graph user's properties, rows of table tblUser) and device mapping, and its groups: two that the
# sample has and one that it does not.
sqlite3 "$census/Licenses.db" <<SQL
INSERT INTO tblFieldMap_ImpRule (nID, nFieldID, tExternalFieldName, tInternalTableName) VALUES
 (5, 61, 'Id', 'tblUser'), (5, 80, 'GivenName', 'tblUser'), (5, 81, 'Surname', 'tblUser'), (5, 82, 'Mail', 'tblUser'),
 (5, 83, 'UserPrincipalName', 'tblUser'), (5, 86, 'JobTitle', 'tblUser'), (5, 6, 'Model', 'tblDts');
INSERT INTO tblGroupMap_ImpRule (nID, tExternalGroup, tInternalGroup) VALUES
 (5, 'Springfield Staff', 'Teachers'), (5, 'Springfield Pupils', 'Students'), (5, 'Former Staff', 'Teachers');
SQL
sqlite3 "$census/Project_1.db" "INSERT INTO tblDts (nID, tTitle, SourceSystem, EntityType, Enabled, Interval, EntitiesToSynchronize, ServiceURL, Configuration, ExpirationDate)
 VALUES (5, 'Azure', 2, 0, 1, 60, 'Users;Computers;EntraComputers', 'http://127.0.0.1:8089/v1.0', 'stand-in-graph-token', datetime('now', '+1 year'));"
