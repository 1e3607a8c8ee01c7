#!/usr/bin/env bash
# Builds the solution and runs every test. PostgreSQL and MariaDB are installed when missing,
# started on 127.0.0.1 when not running, and given a test database and user (idempotent).
set -eo pipefail
cd "$(dirname "$0")"

export OBREVIK_TEST_POSTGRESQL="${OBREVIK_TEST_POSTGRESQL:-Host=127.0.0.1;Port=5432;Database=obrevik_test;Username=obrevik;Password=obrevik}"
export OBREVIK_TEST_MARIADB="${OBREVIK_TEST_MARIADB:-Server=127.0.0.1;Port=3306;Database=obrevik_test;User ID=obrevik;Password=obrevik}"

if ! command -v pg_ctlcluster >/dev/null || ! command -v mariadbd >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql mariadb-server >/dev/null
fi

pg_version=$(pg_lsclusters -h | awk 'NR==1 {print $1}')
if ! pg_lsclusters -h | grep -q online; then
  pg_ctlcluster "$pg_version" main start -o "-c listen_addresses=127.0.0.1"
fi
as_postgres() { su postgres -c "psql -v ON_ERROR_STOP=1 -tAc \"$1\""; }
as_postgres "SELECT 1 FROM pg_roles WHERE rolname = 'obrevik'" | grep -q 1 \
  || as_postgres "CREATE ROLE obrevik LOGIN PASSWORD 'obrevik'"
as_postgres "SELECT 1 FROM pg_database WHERE datname = 'obrevik_test'" | grep -q 1 \
  || as_postgres "CREATE DATABASE obrevik_test OWNER obrevik"

if ! mariadb-admin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mariadbd-safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
  for _ in $(seq 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS obrevik_test;
  CREATE USER IF NOT EXISTS 'obrevik'@'%' IDENTIFIED BY 'obrevik';
  GRANT ALL ON obrevik_test.* TO 'obrevik'@'%';"

status=0
dotnet test ObrevikDataServer.slnx 2>&1 | tee /tmp/obrevik-tests.log || status=$?
# The closing line in the plain "N passed, N failed" form.
grep -E "^(Passed|Failed)!" /tmp/obrevik-tests.log \
  | sed -E 's/.*Failed: *([0-9]+), Passed: *([0-9]+).*/tests: \2 passed, \1 failed/'
exit $status
