#!/usr/bin/env bash
# Starts the stand-in for Microsoft SQL Server: a PostgreSQL cluster on loopback with the project's
# database (Database/*.sql loaded in name order), and the TDS server in front of it. Prints the
# connection string the programs should use. `start.sh stop` stops both.
#
# Settings (environment, with defaults):
#   SQLSERVER_PORT=1433            port of the TDS server on 127.0.0.1
#   SQLSERVER_USER=sa              login the programs use
#   SQLSERVER_PASSWORD=Password1!  its password
#   SQLSERVER_DATABASE=EMADatabase database (Initial Catalog), recreated empty at each start
#   SQLSERVER_PG_PORT=54320        port of PostgreSQL on 127.0.0.1
#   SQLSERVER_STATE=$TMPDIR/sqlserver-standin   folder of the cluster, logs and pid file
#   PG_BIN=                        folder of initdb/pg_ctl (default: the newest /usr/lib/postgresql/*/bin)
#   SQLSERVER_SETTINGS_FILE=       if set, this file gets "db=<connection string>", the settings.txt
#                                  that DBCore.GetSettingsFileConnStr reads
set -euo pipefail

HERE="$(cd "$(dirname "$0")" && pwd)"
ROOT="$(cd "$HERE/../.." && pwd)"
PORT="${SQLSERVER_PORT:-1433}"
USER_NAME="${SQLSERVER_USER:-sa}"
PASSWORD="${SQLSERVER_PASSWORD:-Password1!}"
DATABASE="${SQLSERVER_DATABASE:-EMADatabase}"
PG_PORT="${SQLSERVER_PG_PORT:-54320}"
STATE="${SQLSERVER_STATE:-${TMPDIR:-/tmp}/sqlserver-standin}"
PG_BIN="${PG_BIN:-$(ls -d /usr/lib/postgresql/*/bin 2>/dev/null | sort -V | tail -1)}"
DATA="$STATE/pgdata"
export PGOPTIONS="-c client_min_messages=warning"

# PostgreSQL refuses to run as root: its commands then run as the postgres user.
as_pg() {
  if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi
}

psql_db() {
  as_pg "$PG_BIN/psql" -X -q -h 127.0.0.1 -p "$PG_PORT" -U postgres "$@"
}

stop_standin() {
  if [ -f "$STATE/sqlserver.pid" ]; then
    pid="$(cat "$STATE/sqlserver.pid")"
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    rm -f "$STATE/sqlserver.pid"
  fi
}

if [ "${1:-}" = stop ]; then
  stop_standin
  if [ -f "$DATA/PG_VERSION" ]; then as_pg "$PG_BIN/pg_ctl" -D "$DATA" -s -m fast stop || true; fi
  exit 0
fi

if [ ! -x "$PG_BIN/initdb" ]; then
  echo "PostgreSQL is not installed (apt-get install postgresql)" >&2
  exit 1
fi

mkdir -p "$STATE"
chmod 755 "$STATE"
if [ ! -f "$DATA/PG_VERSION" ]; then
  mkdir -p "$DATA"
  [ "$(id -u)" = 0 ] && chown postgres: "$DATA"
  as_pg "$PG_BIN/initdb" -D "$DATA" -U postgres --auth=trust -E UTF8 --locale=C.UTF-8 >/dev/null
fi

if ! as_pg "$PG_BIN/pg_ctl" -D "$DATA" status >/dev/null 2>&1; then
  as_pg "$PG_BIN/pg_ctl" -D "$DATA" -w -l "$DATA/server.log" \
    -o "-c listen_addresses=127.0.0.1 -c port=$PG_PORT -c unix_socket_directories=$DATA" start >/dev/null
fi

# A fresh database at each start, with the schema the project ships.
stop_standin
psql_db -d postgres -c "DROP DATABASE IF EXISTS \"$DATABASE\" WITH (FORCE)"
psql_db -d postgres -c "CREATE DATABASE \"$DATABASE\""
# SQL Server compares bit columns with 1 and 0 (Entity Framework writes [x] = 1): integer to boolean
# becomes an implicit cast in this database, so such comparisons and inserts work on boolean columns.
psql_db -d "$DATABASE" -c "UPDATE pg_cast SET castcontext = 'i' WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype"
if [ -d "$ROOT/Database" ]; then
  for f in $(ls "$ROOT/Database"/*.sql 2>/dev/null | sort); do
    if ! as_pg "$PG_BIN/psql" -X -q -h 127.0.0.1 -p "$PG_PORT" -U postgres -d "$DATABASE" -v ON_ERROR_STOP=1 -f - < "$f" >"$STATE/load.log" 2>&1; then
      echo "warning: $(basename "$f") did not load:" >&2
      cat "$STATE/load.log" >&2
    fi
  done
fi

dotnet build "$HERE/SqlServer.csproj" -nologo -v q -clp:ErrorsOnly >"$STATE/build.log" || { cat "$STATE/build.log" >&2; exit 1; }
SQLSERVER_PORT="$PORT" SQLSERVER_USER="$USER_NAME" SQLSERVER_PASSWORD="$PASSWORD" \
SQLSERVER_PG="Host=127.0.0.1;Port=$PG_PORT;Username=postgres;Database=$DATABASE;Search Path=dbo,public" \
  nohup dotnet "$HERE/bin/Debug/net10.0/SqlServer.dll" >"$STATE/sqlserver.log" 2>&1 &
echo $! > "$STATE/sqlserver.pid"

for _ in $(seq 1 60); do
  if (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; then
    CONNECTION="Data Source=127.0.0.1,$PORT;Initial Catalog=$DATABASE;User ID=$USER_NAME;Password=$PASSWORD;Encrypt=false"
    if [ -n "${SQLSERVER_SETTINGS_FILE:-}" ]; then
      mkdir -p "$(dirname "$SQLSERVER_SETTINGS_FILE")"
      echo "db=$CONNECTION" > "$SQLSERVER_SETTINGS_FILE"
    fi
    echo "$CONNECTION"
    exit 0
  fi
  sleep 0.5
done
echo "the SQL Server stand-in did not start; see $STATE/sqlserver.log" >&2
exit 1
