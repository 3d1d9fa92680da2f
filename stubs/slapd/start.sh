#!/bin/bash
# Starts Debian's slapd as the stand-in directory on ldap://127.0.0.1:389/ (where Mono's
# DirectoryEntry looks for an empty path), loaded afresh from data.ldif. Its process id is kept in
# /tmp/stubs-slapd.pid, by which the next start stops it. Usage: start.sh DBDIR
set -e
here=$(cd "$(dirname "$0")" && pwd) db=$1 pidfile=/tmp/stubs-slapd.pid
pkill -F "$pidfile" -x slapd 2>/dev/null && sleep 0.5 || true
rm -rf "$db" && mkdir -p "$db"
sed "s|HERE|$here|;s|DB|$db|g" "$here/slapd.conf" > "$db/slapd.conf"
slapadd -f "$db/slapd.conf" -l "$here/data.ldif" -q
slapd -f "$db/slapd.conf" -h "ldap://127.0.0.1:389/"
for i in $(seq 50); do [ -s "$db/slapd.pid" ] && (exec 3<>/dev/tcp/127.0.0.1/389) 2>/dev/null && cp "$db/slapd.pid" "$pidfile" && exit 0; sleep 0.1; done
echo "slapd did not start" >&2; exit 1
