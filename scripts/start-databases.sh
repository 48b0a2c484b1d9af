#!/bin/bash
# Installs when missing, then starts, PostgreSQL and MariaDB on localhost, and creates on both
# the login backend (password backend, full rights) and the database backend_test.
set -e
missing=""
command -v pg_ctlcluster >/dev/null || missing="$missing postgresql"
command -v mariadbd >/dev/null || missing="$missing mariadb-server"
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
service postgresql start
service mariadb start

for i in $(seq 30); do
    su postgres -c "psql -qc 'SELECT 1'" >/dev/null 2>&1 && break
    sleep 1
done
su postgres -c "psql -v ON_ERROR_STOP=1 -q" <<'SQL'
SELECT 'CREATE ROLE backend LOGIN SUPERUSER PASSWORD ''backend'''
WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'backend')\gexec
SELECT 'CREATE DATABASE backend_test OWNER backend'
WHERE NOT EXISTS (SELECT 1 FROM pg_database WHERE datname = 'backend_test')\gexec
SQL

mariadb <<'SQL'
CREATE USER IF NOT EXISTS 'backend'@'%' IDENTIFIED BY 'backend';
CREATE USER IF NOT EXISTS 'backend'@'localhost' IDENTIFIED BY 'backend';
GRANT ALL PRIVILEGES ON *.* TO 'backend'@'%' WITH GRANT OPTION;
GRANT ALL PRIVILEGES ON *.* TO 'backend'@'localhost' WITH GRANT OPTION;
CREATE DATABASE IF NOT EXISTS backend_test;
SQL
