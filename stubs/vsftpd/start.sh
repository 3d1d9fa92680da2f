#!/bin/bash
# Starts Debian's vsftpd on 127.0.0.1:PORT serving ROOT, where ROOT/pub is the writable folder.
# Its process id is kept in /tmp/stubs-vsftpd.pid, by which the next start stops it.
# Usage: start.sh PORT ROOT
set -e
port=$1 root=$2 pidfile=/tmp/stubs-vsftpd.pid
pkill -F "$pidfile" -x vsftpd 2>/dev/null && sleep 0.5 || true
mkdir -p "$root/pub" /var/run/vsftpd/empty
chown root "$root" && chmod 755 "$root"
chown ftp "$root/pub"
vsftpd "$(dirname "$0")/vsftpd.conf" -olisten_port="$port" -oanon_root="$root" >/dev/null 2>&1 &
echo $! > "$pidfile"
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null && exit 0; sleep 0.1; done
echo "vsftpd did not start on port $port" >&2; exit 1
