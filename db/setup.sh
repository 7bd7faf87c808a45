#!/usr/bin/env bash
# Starts MariaDB if it is not running, creates the zenvoto database and login of Web.config's
# connection strings, and loads db/schema.sql: always with "--reload", else only into an empty database.
set -e
cd "$(dirname "$0")"
if ! mysqladmin ping --silent 2>/dev/null; then
  (service mariadb start || service mysql start) >/dev/null
fi
mysql -e "CREATE DATABASE IF NOT EXISTS zenvoto CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
  CREATE USER IF NOT EXISTS 'zenvoto'@'127.0.0.1' IDENTIFIED BY 'zenvoto';
  CREATE USER IF NOT EXISTS 'zenvoto'@'localhost' IDENTIFIED BY 'zenvoto';
  GRANT ALL ON zenvoto.* TO 'zenvoto'@'127.0.0.1';
  GRANT ALL ON zenvoto.* TO 'zenvoto'@'localhost';"
tables=$(mysql -N -e "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema='zenvoto'")
if [ "${1:-}" = "--reload" ] || [ "$tables" = "0" ]; then
  mysql zenvoto < schema.sql
fi
