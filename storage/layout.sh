#!/bin/sh
# Lays out the storage area that an installer lays down, under the storage root given (the
# folder that XDG_CONFIG_HOME names): TelbenoNexis/CommonClientData.xml,
# TelbenoNexis/UserStorageArea/UserStorage.xml and the template LmoUsaDatabase.sdf built from
# LmoUsaDatabase.sql. An area already there is left as it is.
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=${1:?usage: layout.sh STORAGE_ROOT}
[ -f "$root/TelbenoNexis/UserStorageArea/LmoUsaDatabase.sdf" ] && exit 0
mkdir -p "$root"
cp -R "$here/TelbenoNexis" "$root/"
sqlite3 "$root/TelbenoNexis/UserStorageArea/LmoUsaDatabase.sdf" < "$here/LmoUsaDatabase.sql"
