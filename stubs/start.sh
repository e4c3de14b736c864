#!/usr/bin/env bash
# Starts the Visual Studio stand-in (stubs/devenv) with the add-in loaded, building first:
#   bash stubs/start.sh [<solution>.sln] [/Command <command name>]
# The solution path is handed on in Windows form (backslashes), as Visual Studio's are.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$repo/GalneNia.sln" -nologo -v q
bash "$repo/stubs/install.sh" >/dev/null
args=()
for arg in "$@"
do
    if [ -e "$arg" ]
    then
        arg=$(realpath "$arg" | tr / '\\')
    fi
    args+=("$arg")
done
export MONO_IOMAP=all DEVENV_ADDINS="$repo/GalneNia/bin/Debug/net48"
run=(mono "$repo/stubs/devenv/bin/Debug/net48/devenv.exe" "${args[@]}")
if [ -z "${DISPLAY:-}" ]
then
    run=(xvfb-run -a "${run[@]}")
fi
exec "${run[@]}"
