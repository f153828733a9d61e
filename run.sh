#!/bin/bash
# The start: runs one ComInterface job the way the host application would.
# Starts the SQL Server stand-in (database file work/due.db, created from the schema script and
# the data scripts named in $DATI) and the 2C Solutions portal stand-in (user $PORTAL_USER,
# password $PORTAL_PASSWORD, inbox work/portal/inbox) on 127.0.0.1, then runs the example host
#   ./run.sh <metodo> [argomenti...]
set -e
ROOT="$(cd "$(dirname "$0")" && pwd)"
export MONO_IOMAP=all LANG=it_IT.UTF-8
WORK="${LANRATEC_WORK:-$ROOT/work}"
SQL_PORT=14330
PORTAL_PORT=8741
"$ROOT/setup.sh" > /dev/null
EXE="$ROOT/example/LanraTec.Example/bin/Debug/net48/LanraTec.Example.exe"
[ -f "$EXE" ] || dotnet build "$ROOT/LanraTec.slnx" -nologo -v q > "$ROOT/build.log" || { cat "$ROOT/build.log"; exit 1; }
mkdir -p "$WORK/portal/inbox"

PIDS=()
trap 'kill "${PIDS[@]}" 2>/dev/null || true' EXIT
mono "$ROOT/stubs/SqlServer/bin/Debug/net48/SqlServer.exe" $SQL_PORT "$WORK/due.db" "$ROOT/LanraTec/data/schema.sql" $DATI > "$WORK/sqlserver.log" 2>&1 &
PIDS+=($!)
mono "$ROOT/stubs/Portal2C/bin/Debug/net48/Portal2C.exe" $PORTAL_PORT "${PORTAL_USER:-demo}" "${PORTAL_PASSWORD:-demo}" "$WORK/portal" > "$WORK/portal.log" 2>&1 &
PIDS+=($!)
for log in sqlserver portal; do
  for i in $(seq 1 100); do grep -q listening "$WORK/$log.log" && break; sleep 0.2; done
  grep -q listening "$WORK/$log.log" || { echo "stand-in $log non avviato:"; cat "$WORK/$log.log"; exit 1; }
done
mono "$EXE" "$@"
