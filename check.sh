#!/bin/sh
# Installs what is missing, builds and runs all the tests.
set -e
cd "$(dirname "$0")"
./prepare.sh
MONO_IOMAP=all dotnet test BackEnd.slnx
