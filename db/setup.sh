#!/usr/bin/env bash
# Sets up the database for XStream on this machine:
#  1. starts a PostgreSQL cluster (port XSTREAM_PG_PORT) and loads db/*.sql into a fresh database
#     with one profile row (CXTID XSTREAM_CXTID);
#  2. starts the SQL Server stand-in (stubs/SqlServer) on 127.0.0.1:XSTREAM_TDS_PORT;
#  3. writes the instance setting that CxtbllAccess reads into Mono's registry
#     (HKLM\SOFTWARE\Alrora Technology: Provider, Server, InitCatalog, User, PW).
set -euo pipefail
cd "$(dirname "$0")/.."
PG_PORT=${XSTREAM_PG_PORT:-54329}
TDS_PORT=${XSTREAM_TDS_PORT:-14330}
PG_DIR=${XSTREAM_PG_DIR:-/tmp/xstream-pg}
DB=${XSTREAM_DB:-xstream}
CXTID=${XSTREAM_CXTID:-XS0001}
PG_BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)

as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

if [ ! -f "$PG_DIR/PG_VERSION" ]; then
  mkdir -p "$PG_DIR"
  [ "$(id -u)" = 0 ] && chown postgres "$PG_DIR"
  as_pg "$PG_BIN/initdb" -D "$PG_DIR" -A trust -U postgres >/dev/null
fi
if ! as_pg "$PG_BIN/pg_ctl" -D "$PG_DIR" status >/dev/null 2>&1; then
  as_pg "$PG_BIN/pg_ctl" -D "$PG_DIR" -o "-p $PG_PORT -k /tmp -c listen_addresses=127.0.0.1" -l "$PG_DIR/log" -w start >/dev/null
fi
psql_do() { psql -h 127.0.0.1 -p "$PG_PORT" -U postgres -v ON_ERROR_STOP=1 -q "$@"; }
psql_do -d postgres -v db="$DB" <<'SQL'
DROP DATABASE IF EXISTS :"db" WITH (FORCE);
CREATE DATABASE :"db";
SQL
for f in db/*.sql; do psql_do -d "$DB" -f "$f"; done
psql_do -d "$DB" -v cxtid="$CXTID" <<'SQL'
INSERT INTO tblProfile (CXTID) VALUES (:'cxtid');
SQL

if ! (exec 3<>"/dev/tcp/127.0.0.1/$TDS_PORT") 2>/dev/null; then
  dotnet build stubs/SqlServer -c Release -nologo -v q -o /tmp/xstream-sqlserver >/dev/null
  setsid nohup dotnet /tmp/xstream-sqlserver/SqlServer.dll "$TDS_PORT" \
    "Host=127.0.0.1;Port=$PG_PORT;Username=postgres;Database=$DB;Pooling=false" >/tmp/xstream-sqlserver.log 2>&1 < /dev/null &
  for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$TDS_PORT") 2>/dev/null && break; sleep 0.2; done
fi

csharp -e "using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\Alrora Technology\")) {
  k.SetValue(\"Provider\", \"SQLOLEDB\"); k.SetValue(\"Server\", \"127.0.0.1,$TDS_PORT\"); k.SetValue(\"InitCatalog\", \"$DB\");
  k.SetValue(\"User\", \"xstream\"); k.SetValue(\"PW\", \"xstream\"); }" >/dev/null
echo "database $DB ready: PostgreSQL on $PG_PORT, SQL Server stand-in on 127.0.0.1:$TDS_PORT, instance $CXTID"
