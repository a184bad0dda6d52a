#!/usr/bin/env bash
# Serves the web app at http://127.0.0.1:PORT/connect/ (nginx in front of fastcgi-mono-server4) on the census in
# CENSUSDIR, the service's sessions opened as SERVICEUSER (default service). RUNDIR gets everything of this run:
#   site/            the site root (a stand-in for the product's main site: / and /Good)
#   site/connect/    the app: web/ of 006, bin/ (a copy of 006's build), App_Data/CenService.xml (the service logon) and
#                    App_Data/MqEventLog.log (its log)
#   CenInfoSession.xml  the census the users' sessions open (found from the app's folder upwards, as the product does)
#   nginx.conf, *.log, *.pid, tmp/
# The FastCGI server listens on 127.0.0.1:PORT+1 (FCGI_PORT changes it). The script returns once the app answers.
#
#   [GOOGLE_URL=URL] start.sh RUNDIR PORT CENSUSDIR [SERVICEUSER]     (after dotnet build; stop.sh RUNDIR stops it)
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
part="$(cd "$here/.." && pwd)"
[ $# -ge 3 ] || { echo "usage: $0 RUNDIR PORT CENSUSDIR [SERVICEUSER]" >&2; exit 2; }
mkdir -p "$1"
run="$(cd "$1" && pwd)"; port="$2"; census="$(cd "$3" && pwd)"; user="${4:-service}"; fcgi="${FCGI_PORT:-$((port + 1))}"
app="$run/site/connect"

rm -rf "$run/site" "$run/tmp"
mkdir -p "$app/App_Data" "$run/tmp"
cp -r "$part/web/." "$app/"
# With GOOGLE_URL (the stand-in Google server's, e.g. http://127.0.0.1:8091/) the Google clients call it, not Google.
[ -z "${GOOGLE_URL:-}" ] || sed -i "s|</appSettings>|  <add key=\"GoogleDirectoryBaseUri\" value=\"$GOOGLE_URL\" /><add key=\"GoogleDriveBaseUri\" value=\"$GOOGLE_URL\" />\n  </appSettings>|" "$app/Web.config"
cp -r "$part/bin" "$app/bin"
cp "$here/www/"* "$run/site/"
hex() { printf %s "$1" | od -An -tx1 | tr -d ' \n'; }
printf '<CenSessionInfo><CensusFolder>%s</CensusFolder></CenSessionInfo>\n' "$census" > "$run/CenInfoSession.xml"
cat > "$app/App_Data/CenService.xml" <<XML
<xml xmlns:rs='urn:schemas-microsoft-com:rowset' xmlns:z='#RowsetSchema'><rs:data><z:row tUser='$(hex "$user")' tPsw='' tSessionInfo='$(hex "$run/CenInfoSession.xml")'/></rs:data></xml>
XML
sed -e "s|@RUN@|$run|g" -e "s|@PORT@|$port|g" -e "s|@FCGI_PORT@|$fcgi|g" "$here/nginx.conf" > "$run/nginx.conf"

setsid fastcgi-mono-server4 /applications=/connect/:"$app" /socket=tcp:127.0.0.1:"$fcgi" > "$run/fastcgi.log" 2>&1 < /dev/null &
echo $! > "$run/fastcgi.pid"
nginx -p "$run" -c "$run/nginx.conf" -e "$run/error.log"
# The app starts with its first request, which takes a few seconds.
for i in $(seq 1 90); do
    code="$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$port/connect/ServiceCore/FindFirstUserInput" || true)"
    [ "$code" = 200 ] && { echo "Web app at http://127.0.0.1:$port/connect/ (census $census)"; exit 0; }
    sleep 1
done
echo "start.sh: the app did not answer; see $run/fastcgi.log and $run/error.log" >&2
exit 1
