#!/usr/bin/env bash
# Installs MariaDB from Debian's packages where it is missing, starts it, makes the database
# (default tdatamngr) and its user tdm with password tdm, and loads the schema.
# Usage: bash RALRIRO.TDataMngrLib/db/setup.sh [database]
set -euo pipefail
db=${1:-tdatamngr}
here=$(cd "$(dirname "$0")" && pwd)
if ! command -v mariadbd >/dev/null && ! command -v mysqld >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mysqladmin ping --silent >/dev/null 2>&1; then
  service mariadb start >/dev/null || service mysql start >/dev/null
fi
for _ in $(seq 30); do mysqladmin ping --silent >/dev/null 2>&1 && break; sleep 1; done
mysql <<SQL
CREATE DATABASE IF NOT EXISTS \`$db\`;
CREATE USER IF NOT EXISTS 'tdm'@'localhost' IDENTIFIED BY 'tdm';
CREATE USER IF NOT EXISTS 'tdm'@'127.0.0.1' IDENTIFIED BY 'tdm';
GRANT ALL ON \`$db\`.* TO 'tdm'@'localhost';
GRANT ALL ON \`$db\`.* TO 'tdm'@'127.0.0.1';
SQL
mysql "$db" < "$here/schema.sql"
