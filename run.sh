#!/usr/bin/env bash
# Installs what is missing (Mono, PostgreSQL), starts PostgreSQL, creates the store's role, database
# and schema if missing and builds; then `bash run.sh test` runs the tests and `bash run.sh example`
# runs the example against the log server stand-in. Run as root.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1
if ! command -v mono >/dev/null || ! command -v csc >/dev/null || [ ! -d /etc/postgresql ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel postgresql >/dev/null
fi
service postgresql start >/dev/null
pg() { su postgres -c "psql -qtAc \"$1\""; }
[ "$(pg "SELECT 1 FROM pg_roles WHERE rolname = 'applog'")" = 1 ] || pg "CREATE ROLE applog LOGIN PASSWORD 'applog'"
[ "$(pg "SELECT 1 FROM pg_database WHERE datname = 'applog'")" = 1 ] || pg "CREATE DATABASE applog OWNER applog"
PGPASSWORD=applog PGOPTIONS="-c client_min_messages=warning" psql -q -h localhost -U applog -d applog -f src/Schema.sql
dotnet build ApplicationLogger.slnx -v q -nologo -clp:NoSummary

case "${1:-test}" in
  test)
    dotnet test ApplicationLogger.slnx --no-build
    ;;
  example)
    settings=/usr/share/Honeywell/Eldemex/Express
    mkdir -p "$settings" example/eventlog
    cp example/Eldemex.dat "$settings/Eldemex.dat"
    mono stubs/LogServer/bin/Debug/net48/LogServer.exe http://127.0.0.1:5080/ &
    server=$!
    trap 'kill $server' EXIT
    sleep 2
    MONO_EVENTLOG_TYPE="local:$PWD/example/eventlog" mono example/bin/Debug/net48/Example.exe
    ;;
esac
