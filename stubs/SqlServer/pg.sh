#!/usr/bin/env bash
# SQL Server stand-in: installs and starts the PostgreSQL that does its work, with login role sa
# (superuser, password $SA_PASSWORD, default Passw0rd!). Safe to run twice.
set -e
: "${SA_PASSWORD:=Passw0rd!}"
if ! command -v pg_ctlcluster >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
v=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$v main" || pg_createcluster "$v" main >/dev/null
pg_ctlcluster "$v" main start >/dev/null 2>&1 || true
until pg_isready -q -h 127.0.0.1; do sleep 1; done
runuser -u postgres -- psql -q -v pw="$SA_PASSWORD" <<'SQL'
select 'create role sa' where not exists (select from pg_roles where rolname = 'sa') \gexec
alter role sa login superuser password :'pw';
SQL
