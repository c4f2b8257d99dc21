#!/usr/bin/env bash
# Installs the Debian packages that are missing, builds the program, its tests and the stand-ins in
# stubs/, and runs the tests under Mono on a virtual display, with the stand-ins in place.
set -e
cd "$(dirname "$0")"
missing=""
for package in mono-runtime mono-devel libmono-system-windows-forms4.0-cil libmono-system-management4.0-cil \
               libmono-system-xml-linq4.0-cil xvfb xauth gcc; do
    dpkg -s "$package" > /dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -q && apt-get install -y -q $missing
fi
dotnet build tests -c Release
gcc -shared -fPIC -O2 -o stubs/libkernel32.so stubs/kernel32.c
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
PATH="$PWD/stubs:$PATH" xvfb-run -a env LD_PRELOAD="$PWD/stubs/libkernel32.so" \
    mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Release/net48/Yelly.Tests.dll
