#!/usr/bin/env bash
# Starts the machine's PostgreSQL 15 if it is down and makes sure the login role mem (password mem)
# exists; then, unless called with --role-only, drops and re-creates database mem from both schema files.
set -euo pipefail
cd "$(dirname "$0")"
export PGOPTIONS='-c client_min_messages=warning'
pg_lsclusters -h 15 main | grep -q online || pg_ctlcluster 15 main start
su postgres -c 'psql -v ON_ERROR_STOP=1 -q' <<'SQL'
SELECT 'CREATE ROLE mem LOGIN CREATEDB PASSWORD ''mem''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'mem') \gexec
SQL
[ "${1:-}" = "--role-only" ] && exit 0
su postgres -c 'psql -v ON_ERROR_STOP=1 -q' <<'SQL'
DROP DATABASE IF EXISTS mem;
CREATE DATABASE mem OWNER mem;
SQL
for f in stubs/Platform/Sql/host.sql src/Sql/mem.sql; do
    PGPASSWORD=mem psql -v ON_ERROR_STOP=1 -q -h localhost -U mem -d mem -f "$f"
done
echo "database mem is ready"
