#!/usr/bin/env bash
# Makes a census for trying the integration service: the census of RecordImporter/example/make-census.sh
# (Excel, PowerSchool, OneRoster and Microsoft Graph rules), plus rule 6 "Google users", the settings
# records of the pass's schedules (the SCCM exporter with its local connector, software discovery, actions,
# depreciation, installations: due every 60 minutes; users not seen for 30 days become inactive; sample data to
# remove now), two users last imported 90 and 60 days ago and one today, record 112 with a refresh token for TOKENURL, three logon tokens of which two have expired, and
# the census's public URL (the web app under connect/; by default port 8090), and the service logon-info file
# CenService.xml beside RalmeVik.exe.
#
#   make-census.sh CENSUSDIR [TOKENURL [PUBLICURL]]     (after dotnet build Census.slnx)
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
root="$(cd "$here/.." && pwd)"
[ $# -ge 1 ] || { echo "usage: $0 CENSUSDIR [TOKENURL [PUBLICURL]]" >&2; exit 2; }
bash "$root/RecordImporter/example/make-census.sh" "$1" > /dev/null
census="$(cd "$1" && pwd)"
sqlite3 "$census/Licenses.db" "INSERT INTO tblSettings (nID, tValue) VALUES (104, '30'), (130, '${3:-http://127.0.0.1:8090/}');"
sqlite3 "$census/Project_1.db" <<SQL
.parameter init
.parameter set @url "'${2:-http://127.0.0.1:8082/token}'"
INSERT INTO tblDts (nID, tTitle, SourceSystem, EntityType, Enabled, Interval) VALUES (6, 'Google users', 3, 1, 1, 60);
INSERT INTO tblDts (nID, tTitle, Interval, UseLocalConnector, Change_the_Status_of_the_User_to, RunNow) VALUES
 (103, 'SCCM exporter', 60, 1, NULL, NULL), (106, 'Software discovery', 60, NULL, NULL, NULL), (107, 'Actions', 60, NULL, NULL, NULL),
 (108, 'Depreciation', 60, NULL, NULL, NULL), (109, 'Users not seen recently', 60, NULL, 2, NULL), (110, 'Installation numbers', 60, NULL, NULL, NULL),
 (111, 'Delete sample data', NULL, NULL, NULL, 1);
INSERT INTO tblDts (nID, tTitle, TokenURL, ClientID, ClientSecret, RefreshToken, AccessToken) VALUES (112, 'Mail OAuth', @url, 'mail-client', 'bWFpbC1zZWNyZXQ=', 'refresh-1', 'old');
SQL
sqlite3 "$census/Project_3.db" "INSERT INTO tblDts (nID, tTitle, ExternalID, Last_Imported_Date, State) VALUES
 (1, 'Old One', 'X1', '$(date -d '-90 days' '+%F %T')', 1), (2, 'Old Two', 'X2', '$(date -d '-60 days' '+%F %T')', 1), (3, 'Recent', 'X3', '$(date '+%F %T')', 1);"
sqlite3 "$census/CensusWeb.db" "INSERT INTO tblViewSessions (nID, nUserID, tToken, dExpiration) VALUES
 (1, 1, 'a', '$(date -d '-2 days' '+%F %T')'), (2, 1, 'b', '$(date -d '-1 hour' '+%F %T')'), (3, 1, 'c', '$(date -d '+1 day' '+%F %T')');"
hex() { printf %s "$1" | od -An -tx1 | tr -d ' \n'; }
cat > "$root/RalmeVik/bin/Debug/CenService.xml" <<XML
<xml xmlns:rs='urn:schemas-microsoft-com:rowset' xmlns:z='#RowsetSchema'><rs:data><z:row tUser='$(hex service)' tPsw='' tSessionInfo='$(hex "$census/CenInfoSession.xml")'/></rs:data></xml>
XML
echo "Census ready in $census; logon-info file $root/RalmeVik/bin/Debug/CenService.xml"
