#!/usr/bin/env bash
# Installs and starts PostgreSQL where needed, creates the role and database eis and
# loads db/schema.sql where it is not loaded yet. Safe to run twice.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v pg_ctlcluster >/dev/null; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main
pg_ctlcluster "$version" main status >/dev/null || pg_ctlcluster "$version" main start
until su postgres -c "pg_isready -q"; do sleep 1; done
su postgres -c "psql -qtA" <<'SQL'
SELECT 'CREATE ROLE eis LOGIN PASSWORD ''eis''' WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'eis')\gexec
SELECT 'CREATE DATABASE eis OWNER eis' WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = 'eis')\gexec
SQL
export PGPASSWORD=eis
if [ "$(psql -h localhost -U eis -d eis -tAc "SELECT to_regclass('domain') IS NULL")" = t ]; then
  psql -q -v ON_ERROR_STOP=1 -h localhost -U eis -d eis -f schema.sql
fi
