#!/bin/sh
# Builds the installer into build/, and a run folder for the station here, build/station/, with the
# WebView2 and kernel32 stand-ins beside it; build/obs64 is the OBS stand-in that starts it.
set -e
cd "$(dirname "$0")"
mkdir -p build/station
gcc -O2 -o build/obs64 stubs/obs64.c
gcc -O2 -shared -fPIC -o build/station/libkernel32.so stubs/kernel32.c
for project in ZalneraSetup/ZalneraSetup.csproj stubs/WebView2.WinForms/Microsoft.Web.WebView2.WinForms.csproj tests/Tests.csproj; do
    dotnet build -c Release -nologo -v q "$project"
done
cp ZalneraSetup/bin/Release/net48/ZalneraSetup.exe build/
cp ZalneraStation/bin/Release/net48/ZalneraStation.exe stubs/ZalneraStation.exe.config build/station/
cp stubs/WebView2.WinForms/bin/Release/net48/Microsoft.Web.WebView2.*.dll build/station/
cp tests/bin/Release/net48/Tests.exe build/station/
