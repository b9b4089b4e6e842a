#!/bin/sh
# Builds everything and runs the tests under Xvfb, with a fresh data folder for the station.
set -e
cd "$(dirname "$0")"
./build.sh
XDG_DATA_HOME=$(mktemp -d) xvfb-run -a mono build/station/Tests.exe
