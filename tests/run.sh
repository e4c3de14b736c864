#!/usr/bin/env bash
# Builds everything, lays out the stand-in install, and runs the tests (WinForms ones need a display: xvfb-run -a).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build GalneNia.sln -nologo -v q
bash stubs/install.sh
dotnet test tests/GalneNia.Tests.csproj --no-build -nologo
