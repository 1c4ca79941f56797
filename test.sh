#!/bin/bash
# Builds aown.exe, its engine and stand-ins and the tests, then runs the window and console tests and the page tests.
set -e
cd "$(dirname "$0")"
(cd src && dotnet build)
(cd tests && dotnet build)
X=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
xvfb-run -a mono "$X" bin/aown.tests.dll -parallel none -noshadow
(cd tests/page && npm install --no-audit --no-fund && node --test)
