#!/usr/bin/env bash
# Starts the local PostgreSQL, creates a fresh database $CYVIVIA_DB, loads the SQL Server
# stand-in's functions (stubs/SqlServer/functions.sql) and db/*.sql, and writes the registry
# values the code reads (connection string, install folder).
set -euo pipefail
source "$(dirname "$0")/env.sh"

read -r ver name _ < <(pg_lsclusters -h | head -1)
pg_lsclusters -h | head -1 | awk '{print $4}' | grep -q online || pg_ctlcluster "$ver" "$name" start
psql_su() { su postgres -c "PGOPTIONS=--client-min-messages=warning psql -q -v ON_ERROR_STOP=1 -p $CYVIVIA_DB_PORT $*"; }
# The tests and the console each keep a pool of connections per database: allow enough of them.
if [ "$(psql_su "-tAc 'SHOW max_connections'")" -lt 400 ]; then
  psql_su "-c 'ALTER SYSTEM SET max_connections = 400'" >/dev/null
  pg_ctlcluster "$ver" "$name" restart
fi
psql_su "-c \"DO \\\$\\\$ BEGIN CREATE ROLE cyvivia LOGIN PASSWORD 'cyvivia'; EXCEPTION WHEN duplicate_object THEN NULL; END \\\$\\\$\"" >/dev/null
psql_su "-c 'DROP DATABASE IF EXISTS $CYVIVIA_DB WITH (FORCE)'" >/dev/null
psql_su "-c 'CREATE DATABASE $CYVIVIA_DB OWNER cyvivia'" >/dev/null
psql_su "-d $CYVIVIA_DB -f -" < "$ROOT/stubs/SqlServer/functions.sql" >/dev/null
for f in "$ROOT"/db/core.sql "$ROOT"/db/0*.sql; do
  [ -f "$f" ] || continue
  PGOPTIONS=--client-min-messages=warning PGPASSWORD=cyvivia psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$CYVIVIA_DB_PORT" -U cyvivia -d "$CYVIVIA_DB" -f "$f" >/dev/null
done

mkdir -p "$CYVIVIA_RUN/ldmain" "$MONO_REGISTRY_PATH"
# The install's folder of per-device PXE config files (provisioning's ldlogon\Provisioning\config).
mkdir -p "$CYVIVIA_RUN/ldmain/ldlogon/Provisioning/config"
# The patch share (PatchSources' PatchDir, by default \\<core>\LDLogon\patch) in the install folder here;
# PatchBiz reads this file once and keeps it in its settings.
echo "<PatchSources><PatchDir>$CYVIVIA_RUN/ldmain/ldlogon/patch</PatchDir></PatchSources>" > "$CYVIVIA_RUN/ldmain/patchsources.xml"
reg_set "
using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\CyviVia\\ManagementSuite\\Core\\Connections\\Local\"))
    k.SetValue(\"ConnectionString\", \"$CYVIVIA_CONNECTION\");
using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\CyviVia\\ManagementSuite\\Setup\"))
    k.SetValue(\"LdmainPath\", \"$CYVIVIA_RUN/ldmain/\");
"
