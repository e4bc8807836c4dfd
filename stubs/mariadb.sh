#!/usr/bin/env bash
# Stand-in for the host's database: installs MariaDB when missing, starts it on localhost,
# creates the database and user that DBUtils uses by default and loads kingdee.sql. Safe to run twice.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mariadbd >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    (mariadbd-safe --user=mysql --bind-address=127.0.0.1 >/dev/null 2>&1 &)
    for _ in $(seq 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS kingdee;
CREATE USER IF NOT EXISTS 'kingdee'@'localhost' IDENTIFIED BY 'kingdee';
CREATE USER IF NOT EXISTS 'kingdee'@'127.0.0.1' IDENTIFIED BY 'kingdee';
GRANT ALL ON kingdee.* TO 'kingdee'@'localhost';
GRANT ALL ON kingdee.* TO 'kingdee'@'127.0.0.1';
SQL
mariadb kingdee < kingdee.sql
