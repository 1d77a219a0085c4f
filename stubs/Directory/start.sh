#!/usr/bin/env bash
# Starts the stand-in for the Active Directory global catalog that the project's directory code
# searches and binds to (a directory service, not rebuilt): Debian's slapd on 127.0.0.1, with a
# fresh database of groups.ldif and accounts.ldif under directory.schema at each start. Searches
# with an empty base, as the global catalog takes them, go to its domain. Anonymous reads, but for
# the passwords, which only a bind as the account's distinguished name checks. `start.sh stop`
# stops it.
#
# Settings (environment, with defaults):
#   DIRECTORY_PORT=8481                       LDAP port on 127.0.0.1
#   DIRECTORY_STATE=$TMPDIR/directory-standin folder of its configuration, database and pid file
set -euo pipefail

HERE="$(cd "$(dirname "$0")" && pwd)"
PORT="${DIRECTORY_PORT:-8481}"
STATE="${DIRECTORY_STATE:-${TMPDIR:-/tmp}/directory-standin}"

stop_directory() {
  if [ -f "$STATE/slapd.pid" ]; then
    pid="$(cat "$STATE/slapd.pid")"
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    rm -f "$STATE/slapd.pid"
  fi
}

if [ "${1:-}" = stop ]; then
  stop_directory
  exit 0
fi

if ! command -v slapd >/dev/null && [ ! -x /usr/sbin/slapd ]; then
  echo "slapd is not installed (apt-get install slapd)" >&2
  exit 1
fi

stop_directory
rm -rf "$STATE/data"
mkdir -p "$STATE/data"
cat > "$STATE/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include $HERE/directory.schema
modulepath /usr/lib/ldap
moduleload back_mdb
pidfile $STATE/slapd.pid
argsfile $STATE/slapd.args
defaultsearchbase "dc=corp,dc=test"
database mdb
suffix "dc=corp,dc=test"
directory $STATE/data
maxsize 10485760
access to attrs=userPassword by anonymous auth by * none
access to * by * read
CONF

for ldif in groups accounts; do /usr/sbin/slapadd -q -f "$STATE/slapd.conf" -l "$HERE/$ldif.ldif"; done
/usr/sbin/slapd -f "$STATE/slapd.conf" -h "ldap://127.0.0.1:$PORT/"

for _ in $(seq 1 50); do
  if (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; then
    echo "ldap://127.0.0.1:$PORT/"
    exit 0
  fi
  sleep 0.1
done
echo "slapd did not start on port $PORT" >&2
exit 1
