#!/bin/bash
# Stand-in for the installer: lays the first install of a published release. The folder gets the
# updater (when its build folder is given), mivaro.current naming versions/v<version>-<index hash>-<guid>
# and, in that folder, the published manifest as mivaro.version; the updater's first run builds the rest.
# Usage: install.sh <install folder> [web root, /var/tmp/update-server/www] [updater build folder]
set -e
dir=$1 www=${2:-/var/tmp/update-server/www}
name=v$(sed -n 3p "$www/manifest.txt")-$(sed -n 5p "$www/manifest.txt")-$(od -An -N16 -tx1 /dev/urandom | tr -d ' \n')
mkdir -p "$dir/versions/$name"
cp "$www/manifest.txt" "$dir/versions/$name/mivaro.version"
printf %s "$name" > "$dir/mivaro.current"
[ -z "$3" ] || cp "$3"/MivaroUpdater.exe "$dir/"
