#!/usr/bin/env bash
# Starts the PostgreSQL that the tests use (127.0.0.1:55471, user jallavan_test, database
# jallavan_phase1_test: the values DesignTimeFactory and DevelopmentDatabaseGuard accept) and
# exports JALLAVAN_TEST_DB. Source it: `. scripts/test-db.sh`. JALLAVAN_PGDATA moves the cluster.
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
PGDATA=${JALLAVAN_PGDATA:-/tmp/jallavan-pg}
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
if [ ! -s "$PGDATA/PG_VERSION" ]; then
  mkdir -p "$PGDATA"
  [ "$(id -u)" = 0 ] && chown postgres "$PGDATA"
  as_pg "$PGBIN/initdb" -D "$PGDATA" -U postgres --auth=trust -E UTF8 >/dev/null
fi
if ! as_pg "$PGBIN/pg_ctl" -D "$PGDATA" status >/dev/null 2>&1; then
  as_pg "$PGBIN/pg_ctl" -D "$PGDATA" -w -l "$PGDATA/server.log" \
    -o "-c listen_addresses=127.0.0.1 -p 55471 -k $PGDATA" start >/dev/null
fi
psql_pg() { psql -h 127.0.0.1 -p 55471 -U postgres -d postgres -qtA "$@"; }
[ "$(psql_pg -c "select 1 from pg_roles where rolname = 'jallavan_test'")" = 1 ] ||
  psql_pg -c "create role jallavan_test login createdb"
[ "$(psql_pg -c "select 1 from pg_database where datname = 'jallavan_phase1_test'")" = 1 ] ||
  psql_pg -c "create database jallavan_phase1_test owner jallavan_test"
export JALLAVAN_TEST_DB="Host=127.0.0.1;Port=55471;Database=jallavan_phase1_test;Username=jallavan_test;SSL Mode=Disable"
