#!/usr/bin/env bash
# Builds everything, lays out the stand-in install, and runs the tests (WinForms ones need a display: xvfb-run -a).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build GalneNia.sln -nologo -v q
if [ -f stubs/install.sh ]
then
    bash stubs/install.sh
fi
dotnet test tests/GalneNia.Tests.csproj --no-build -nologo
