#!/bin/sh
# Starts the host of both services: installs what is missing, builds, lays out the storage area
# under ./appdata when it is missing, and runs the program under Mono until stopped.
set -e
cd "$(dirname "$0")"
./prepare.sh
dotnet build src -v q -nologo
storage/layout.sh ./appdata
XDG_CONFIG_HOME=./appdata MONO_IOMAP=all exec mono src/bin/Debug/net48/Telbeno.Lmo.UsaService.exe
