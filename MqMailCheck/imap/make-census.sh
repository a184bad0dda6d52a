#!/usr/bin/env bash
# Makes a census for trying the mail-check service: project "Helpdesk" (with the hires feature) whose mail
# integration reads MAILBOX:PASSWORD on the local IMAP server's TLS port, a configuration-items project, the
# service user "service", and the service logon-info file CenService.xml beside MqMailCheck.exe.
#
#   make-census.sh CENSUSDIR IMAPS_PORT [MAILBOX [PASSWORD]]     (after dotnet build Census.slnx)
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
root="$(cd "$here/../.." && pwd)"
[ $# -ge 2 ] || { echo "usage: $0 CENSUSDIR IMAPS_PORT [MAILBOX [PASSWORD]]" >&2; exit 2; }
census="$1"; port="$2"; mailbox="${3:-mailtest}"; password="${4:-secret}"

mono "$root/CensusCore/example/bin/Debug/CensusExample.exe" --new-census "$census" service unused "Configuration Items"
census="$(cd "$census" && pwd)"
sqlite3 "$census/Licenses.db" <<SQL
UPDATE tblProjects SET nTemplateID = 4 WHERE tName = 'Configuration Items';
INSERT INTO tblProjects (nID, tName, nTemplateID, nBaseProjectID) VALUES (2, 'Helpdesk', 1, -1);
INSERT INTO tblProjectFeatures (nProjectID, tFeature) VALUES (2, 'hires');
SQL
# The Helpdesk store is made from the shipped schema; the integration's values go in as parameters.
sqlite3 "$census/Project_2.db" < "$root/CensusCore/db/Dat.sql"
sqlite3 "$census/Project_2.db" <<SQL
.parameter init
.parameter set @mailbox "'$mailbox'"
.parameter set @password "'$(printf %s "$password" | base64)'"
.parameter set @port $port
INSERT INTO tblMailIntegrations (nID, tName, tEMailAddress, tMailbox, tPassword, tHostname, nPort, bEnabled, dTimeStamp)
VALUES (1, 'Helpdesk', @mailbox || '@localhost', @mailbox, @password, '127.0.0.1', @port, 1, '2000-01-01T00:00:00');
SQL
hex() { printf %s "$1" | od -An -tx1 | tr -d ' \n'; }
cat > "$root/MqMailCheck/bin/Debug/CenService.xml" <<XML
<xml xmlns:rs='urn:schemas-microsoft-com:rowset' xmlns:z='#RowsetSchema'><rs:data><z:row tUser='$(hex service)' tPsw='' tSessionInfo='$(hex "$census/CenInfoSession.xml")'/></rs:data></xml>
XML
echo "Census ready in $census; logon-info file $root/MqMailCheck/bin/Debug/CenService.xml"
