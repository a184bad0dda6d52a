#!/usr/bin/env bash
# Stops the private dovecot IMAP server that start-imap.sh started in RUNDIR (its files stay).
#
#   stop-imap.sh RUNDIR
set -euo pipefail

if [ $# -ne 1 ] || [ -z "$1" ]; then
    echo "usage: $0 RUNDIR" >&2
    exit 2
fi
if [ ! -d "$1" ]; then
    echo "stop-imap.sh: no such folder: $1" >&2
    exit 1
fi
rundir="$(cd "$1" && pwd)"
pidfile="$rundir/run/master.pid"

pid=""
[ -f "$pidfile" ] && pid="$(cat "$pidfile")"
if [ -z "$pid" ] || ! kill -0 "$pid" 2>/dev/null; then
    echo "stop-imap.sh: not running in $rundir"
    exit 0
fi

# dovecot's own stop reads this instance's pid file and waits for it to end; kill it by pid otherwise.
if ! dovecot -c "$rundir/dovecot.conf" stop >/dev/null 2>&1; then
    kill "$pid" 2>/dev/null || true
fi
for _ in $(seq 1 50); do
    kill -0 "$pid" 2>/dev/null || { echo "IMAP server in $rundir stopped"; exit 0; }
    sleep 0.1
done
kill -9 "$pid" 2>/dev/null || true
echo "IMAP server in $rundir killed"
