#!/bin/sh
# Installs what the build, the tests and the start need when it is missing (Mono, sqlite3, gcc),
# then starts the SQL Server stand-in.
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v sqlite3 >/dev/null || ! command -v gcc >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete sqlite3 gcc
fi
stubs/sqlserver/start.sh
