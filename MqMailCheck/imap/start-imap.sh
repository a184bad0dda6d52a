#!/usr/bin/env bash
# Starts a private dovecot IMAP server on 127.0.0.1 for MqMailCheck's tries and tests.
#
#   start-imap.sh RUNDIR [user:password ...]
#
# RUNDIR is created if missing and holds everything: dovecot.conf (rendered from the one beside this
# script), a self-signed certificate for CN 127.0.0.1 (cert.pem/key.pem, made once), the users file,
# the mail (maildir, RUNDIR/mail/USER), sockets and pid (RUNDIR/run), dovecot.log and ports.env.
# Users given replace the users file; with none, an existing users file is kept. If this RUNDIR's server
# is already running, only the users file is rewritten (dovecot re-reads it) and the ports are printed.
#
# Environment (defaults in brackets):
#   IMAPS_PORT [10993]  implicit-TLS port      IMAP_PORT [10143]  plain port, offering STARTTLS
#   IMAP_INTERNAL_USER [dovecot]  IMAP_LOGIN_USER [dovenull]  IMAP_MAIL_USER [nobody]
#     existing unprivileged users: dovecot's own processes, its login processes, the owner of the mail.
# Needs root, dovecot-imapd and openssl. It does not use systemd or the system dovecot's files.
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"

if [ $# -lt 1 ] || [ -z "$1" ]; then
    echo "usage: $0 RUNDIR [user:password ...]" >&2
    exit 2
fi
if [ "$(id -u)" -ne 0 ]; then
    echo "start-imap.sh: must run as root (dovecot drops to its own users)" >&2
    exit 1
fi
command -v dovecot >/dev/null || { echo "start-imap.sh: dovecot not found (apt-get install dovecot-imapd)" >&2; exit 1; }
command -v openssl >/dev/null || { echo "start-imap.sh: openssl not found (apt-get install openssl)" >&2; exit 1; }

mkdir -p "$1"
rundir="$(cd "$1" && pwd)"
shift

# Unix socket paths under RUNDIR/run must stay short (the limit is 107 bytes).
if [ ${#rundir} -gt 70 ]; then
    echo "start-imap.sh: RUNDIR path is too long for dovecot's sockets (${#rundir} > 70 characters): $rundir" >&2
    exit 1
fi

imaps_port="${IMAPS_PORT:-10993}"
imap_port="${IMAP_PORT:-10143}"
internal_user="${IMAP_INTERNAL_USER:-dovecot}"
login_user="${IMAP_LOGIN_USER:-dovenull}"
mail_user="${IMAP_MAIL_USER:-nobody}"

for u in "$internal_user" "$login_user" "$mail_user"; do
    id -u "$u" >/dev/null 2>&1 || { echo "start-imap.sh: user '$u' does not exist" >&2; exit 1; }
done
internal_group="$(id -gn "$internal_user")"
mail_uid="$(id -u "$mail_user")"
mail_gid="$(id -g "$mail_user")"

running_pid() {
    local pidfile="$rundir/run/master.pid" pid
    [ -f "$pidfile" ] || return 1
    pid="$(cat "$pidfile")"
    [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null || return 1
    echo "$pid"
}

# ---- users: name:{PLAIN}password::::home:: (uid/gid empty: mail_uid/mail_gid apply) ----
if [ $# -gt 0 ]; then
    tmp="$rundir/users.tmp"
    : > "$tmp"
    for pair in "$@"; do
        name="${pair%%:*}"
        pass="${pair#*:}"
        if [ "$name" = "$pair" ] || [ -z "$name" ] || [ -z "$pass" ]; then
            echo "start-imap.sh: '$pair' is not user:password" >&2; rm -f "$tmp"; exit 2
        fi
        case "$name$pass" in
            *:*|*$'\n'*) echo "start-imap.sh: a user name or password may not contain ':' or a newline" >&2; rm -f "$tmp"; exit 2 ;;
        esac
        case "$name" in
            */*|.*) echo "start-imap.sh: user name '$name' may not contain '/' or start with '.'" >&2; rm -f "$tmp"; exit 2 ;;
        esac
        printf '%s:{PLAIN}%s::::%s::\n' "$name" "$pass" "$rundir/mail/$name" >> "$tmp"
    done
    chgrp "$internal_group" "$tmp"
    chmod 640 "$tmp"
    mv -f "$tmp" "$rundir/users"
elif [ ! -f "$rundir/users" ]; then
    install -m 640 -g "$internal_group" /dev/null "$rundir/users"
fi

if pid="$(running_pid)"; then
    echo "start-imap.sh: already running (pid $pid) in $rundir; users file updated"
    cat "$rundir/ports.env"
    exit 0
fi

# ---- certificate (self-signed, CN and subjectAltName 127.0.0.1), made once ----
if [ ! -s "$rundir/cert.pem" ] || [ ! -s "$rundir/key.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 \
        -subj "/CN=127.0.0.1" -addext "subjectAltName=IP:127.0.0.1" \
        -keyout "$rundir/key.pem" -out "$rundir/cert.pem" >/dev/null 2>&1
    chmod 600 "$rundir/key.pem"
    chmod 644 "$rundir/cert.pem"
fi

# ---- folders: the mail belongs to the mail user, who must be able to reach it ----
mkdir -p "$rundir/mail" "$rundir/run" "$rundir/state"
chmod 755 "$rundir"
chown "$mail_uid:$mail_gid" "$rundir/mail"
chmod 700 "$rundir/mail"
if command -v runuser >/dev/null && ! runuser -u "$mail_user" -- test -w "$rundir/mail" 2>/dev/null; then
    echo "start-imap.sh: user '$mail_user' cannot reach $rundir/mail (a parent folder is closed to it); choose a RUNDIR under /tmp, for example" >&2
    exit 1
fi

# ---- config ----
sed -e "s|@RUNDIR@|$rundir|g" \
    -e "s|@IMAPS_PORT@|$imaps_port|g" \
    -e "s|@IMAP_PORT@|$imap_port|g" \
    -e "s|@INTERNAL_USER@|$internal_user|g" \
    -e "s|@INTERNAL_GROUP@|$internal_group|g" \
    -e "s|@LOGIN_USER@|$login_user|g" \
    -e "s|@MAIL_UID@|$mail_uid|g" \
    -e "s|@MAIL_GID@|$mail_gid|g" \
    "$here/dovecot.conf" > "$rundir/dovecot.conf"

printf 'IMAPS_PORT=%s\nIMAP_PORT=%s\n' "$imaps_port" "$imap_port" > "$rundir/ports.env"

# ---- start (dovecot daemonizes) and wait until both ports answer ----
if ! dovecot -c "$rundir/dovecot.conf"; then
    echo "start-imap.sh: dovecot did not start; see $rundir/dovecot.log" >&2
    tail -n 20 "$rundir/dovecot.log" 2>/dev/null >&2 || true
    exit 1
fi

port_answers() {
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null
}
greeting_ok() {
    timeout 3 bash -c "exec 3<>/dev/tcp/127.0.0.1/$1; head -c 4 <&3" 2>/dev/null | grep -q '^\* OK'
}
for _ in $(seq 1 100); do
    if port_answers "$imaps_port" && greeting_ok "$imap_port"; then
        echo "IMAP server running in $rundir (pid $(running_pid || echo '?'))"
        echo "IMAPS_PORT=$imaps_port (implicit TLS)"
        echo "IMAP_PORT=$imap_port (plain, STARTTLS)"
        exit 0
    fi
    sleep 0.1
done

echo "start-imap.sh: dovecot started but port $imaps_port/$imap_port does not answer; see $rundir/dovecot.log" >&2
tail -n 20 "$rundir/dovecot.log" 2>/dev/null >&2 || true
exit 1
