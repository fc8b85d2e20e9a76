#!/usr/bin/env bash
# bash run.sh test : installs what is missing, builds, starts PostgreSQL, the SQL Server stand-in and the site
#                    on a fresh database, runs the tests, and stops what it started.
# bash run.sh start: the same start, then serves http://127.0.0.1:8080/Login.aspx until stopped (Ctrl+C).
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)
mode=${1:-start}
packages="curl postgresql nginx mono-fastcgi-server4 mono-devel libgdiplus fonts-dejavu-core"
dpkg -s $packages >/dev/null 2>&1 || { apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $packages; }

stop() {
    [ -f .run/nginx.pid ] && nginx -p "$root/" -c nginx/site.conf -s stop 2>/dev/null || true
    pkill -f "fastcgi-mono-server4.*$root/src" || true
    pkill -f "$root/.run/sqlserver/SqlServer.dll" || true
}
stop
mkdir -p .run/tmp
dotnet build site.csproj -nologo -v q
dotnet build stubs/SqlServer -nologo -v q -o .run/sqlserver

service postgresql start
[ "$mode" = test ] && su postgres -c "dropdb --if-exists --force program"
if ! su postgres -c "psql -tAc \"select 1 from pg_database where datname = 'program'\"" | grep -q 1; then
    su postgres -c "psql -q -v ON_ERROR_STOP=1" <<'SQL'
do $$ begin if not exists (select from pg_roles where rolname = 'program') then create role program login password 'program'; end if; end $$;
grant pg_read_server_files to program;
create database program owner program;
\c program
grant execute on function pg_read_file(text) to program;
SQL
    for f in stubs/SqlServer/tsql.sql db/tables.sql db/procedures.sql; do
        PGPASSWORD=program psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U program -d program -f "$f"
    done
fi
csv=$(sed -n 's/.*key="SaveCSVsql" value="\([^"]*\)".*/\1/p' src/web.config)
mkdir -p "$csv/NSDL Signatures" src/Documents/Upload src/Documents/NSDL_Signatures

trap 'stop; if [ "$mode" = test ]; then service postgresql stop; fi' EXIT
dotnet "$root/.run/sqlserver/SqlServer.dll" > .run/sqlserver.log 2>&1 &
MONO_IOMAP=all TMPDIR="$root/.run/tmp" fastcgi-mono-server4 --applications=/:"$root/src" --socket=tcp:127.0.0.1:9000 > .run/mono.log 2>&1 &
nginx -p "$root/" -c nginx/site.conf
for i in $(seq 120); do curl -sf -o /dev/null http://127.0.0.1:8080/Login.aspx && break; sleep 1; done

if [ "$mode" = test ]; then
    dotnet test tests -nologo
else
    echo "Serving http://127.0.0.1:8080/Login.aspx (login admin, password admin); Ctrl+C stops."
    wait
fi
