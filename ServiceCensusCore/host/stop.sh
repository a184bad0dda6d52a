#!/usr/bin/env bash
# Stops the web app that start.sh RUNDIR started (its nginx and its FastCGI server).
#   stop.sh RUNDIR
set -uo pipefail
[ $# -eq 1 ] || { echo "usage: $0 RUNDIR" >&2; exit 2; }
run="$(cd "$1" && pwd)" || exit 1
[ -f "$run/nginx.pid" ] && nginx -p "$run" -c "$run/nginx.conf" -e "$run/error.log" -s quit
[ -f "$run/fastcgi.pid" ] && kill "$(cat "$run/fastcgi.pid")" 2>/dev/null
rm -f "$run/fastcgi.pid"
exit 0
