#!/usr/bin/env bash
# Starts MariaDB on this machine (installing Debian's mariadb-server when it is missing),
# creates the user that appsettings.json names, drops the example's database so that each
# run starts empty, and runs the example.
set -euo pipefail
cd "$(dirname "$0")"

if ! dpkg -s mariadb-server >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server
fi

if ! mariadb-admin ping --silent 2>/dev/null; then
    service mariadb start || {
        mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
        (mariadbd-safe >/dev/null 2>&1 &)
    }
    for _ in $(seq 1 60); do
        mariadb-admin ping --silent 2>/dev/null && break
        sleep 1
    done
fi

mariadb <<'SQL'
CREATE USER IF NOT EXISTS 'dbutility'@'localhost' IDENTIFIED BY 'dbutility';
GRANT ALL PRIVILEGES ON `dbutility_example`.* TO 'dbutility'@'localhost';
DROP DATABASE IF EXISTS `dbutility_example`;
SQL

dotnet run --project DRALAVAN.Lib.Data.DbUtility.Example.csproj
