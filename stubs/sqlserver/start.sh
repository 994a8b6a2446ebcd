#!/bin/sh
# Starts the stand-in for SQL Server: MariaDB from Debian holding the tables and the stored
# procedures that UsaServerDataService calls (userstorage.sql), in the database and for the user
# that the configuration's connection string names. Installs mariadb-server when it is missing;
# safe to run again.
set -e
here=$(cd "$(dirname "$0")" && pwd)
if [ ! -x /usr/sbin/mariadbd ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi
mariadb-admin ping --silent >/dev/null 2>&1 || service mariadb start || service mariadb start
mariadb -e "CREATE DATABASE IF NOT EXISTS userstorage;
    CREATE USER IF NOT EXISTS 'usa'@'localhost' IDENTIFIED BY 'usa';
    CREATE USER IF NOT EXISTS 'usa'@'127.0.0.1' IDENTIFIED BY 'usa';
    GRANT ALL ON userstorage.* TO 'usa'@'localhost';
    GRANT ALL ON userstorage.* TO 'usa'@'127.0.0.1';"
mariadb userstorage < "$here/userstorage.sql"
