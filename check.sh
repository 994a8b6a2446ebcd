#!/bin/sh
# Installs what is missing (Mono, sqlite3, gcc), builds and runs all the tests.
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v sqlite3 >/dev/null || ! command -v gcc >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete sqlite3 gcc
fi
MONO_IOMAP=all dotnet test BackEnd.slnx
