#!/bin/bash
# Builds the updater, the launcher and the client stand-in, publishes the sample release as version N
# (default 1) on the update server stand-in, lays the install in build/install on first use and runs
# the updater there. Run again with 2 to update that install. Needs root (nginx on port 443, /etc/hosts).
set -e
cd "$(dirname "$0")"; ver=${1:-1} rel=build/release
for p in MivaroUpdater MivaroLauncher stubs/client; do dotnet build -c Release -v q -nologo $p; done
rm -rf $rel; mkdir -p build; cp -r stubs/release $rel
cp MivaroLauncher/bin/Release/net48/MivaroLauncher.exe stubs/client/bin/Release/net48/otclient.exe $rel/
stubs/update-server/publish.sh $rel $ver
stubs/update-server/serve.sh
[ -f build/install/mivaro.current ] || stubs/install.sh build/install "" MivaroUpdater/bin/Release/net48
cd build/install
if [ -n "$DISPLAY" ]; then mono MivaroUpdater.exe; else xvfb-run -a mono MivaroUpdater.exe; fi
