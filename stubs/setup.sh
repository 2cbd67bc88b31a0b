#!/bin/sh
# Stand-in environment: Mono as the .NET Framework, PostgreSQL for Oracle, stubs/edl_semaphor.py for the EDL web service.
# Creates the databases isor (service) and isor_test (tests) anew, owned by role isor.
set -e
cd "$(dirname "$0")/.."
if ! command -v mono-service >/dev/null || ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel mono-4.0-service postgresql >/dev/null
fi
service postgresql start
runuser -u postgres -- psql -q -c "DO \$\$ BEGIN CREATE ROLE isor LOGIN PASSWORD 'isor'; EXCEPTION WHEN duplicate_object THEN END \$\$"
for db in isor isor_test; do
    runuser -u postgres -- psql -q -c "DROP DATABASE IF EXISTS $db WITH (FORCE)" -c "CREATE DATABASE $db OWNER isor"
    PGPASSWORD=isor psql -q -v ON_ERROR_STOP=1 -h localhost -U isor -d $db \
        -f src/Core.FolderAction.WinService/FolderAction.sql -f stubs/isor.sql
done
pkill -f stubs/edl_semaphor.py || true
setsid python3 stubs/edl_semaphor.py 8089 >/tmp/edl_semaphor.log 2>&1 </dev/null &
