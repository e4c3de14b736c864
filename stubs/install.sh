#!/bin/bash
# Stand-in for the build tools' installer: builds the stand-ins and lays out an install root the
# way the add-in looks for it, then registers it in Mono's registry (HKEY_LOCAL_MACHINE).
#   bash stubs/install.sh [<install root>]      (default: <repo>/.install)
# Paths go into the registry with forward slashes: the add-in appends "\i686_win32\..." to them,
# and Mono starts a program only when its path begins with "/".
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
root=${1:-$repo/.install}
mkdir -p "$root" && root=$(cd "$root" && pwd)

dotnet build "$repo/stubs/buildtools/buildtools.csproj" -c Release -nologo -v q -o "$root/.build/buildtools"
dotnet build "$repo/002_ObteTec/ObteTec.csproj" -c Release -nologo -v q -o "$root/.build/ObteTec"
dotnet build "$repo/stubs/einsight/einsight.csproj" -c Release -nologo -v q -o "$root/.build/einsight"

bin=$root/i686_win32/bin bin64=$root/i686_win32/64/bin msbuild=$root/MSBuild/12.0/Bin
mkdir -p "$bin" "$bin64" "$msbuild"
tool=$root/.build/buildtools/buildtools.exe
cp "$tool" "$bin/ecspawn.exe"
cp "$tool" "$bin64/electrify.exe"
cp "$tool" "$bin64/emake.exe"
cp "$tool" "$bin64/emake_largestack.exe"
cp "$tool" "$msbuild/msbuild.exe"
cp "$root/.build/ObteTec/"*.dll "$bin/"
cp "$root/.build/einsight/einsight.exe" "$root/.build/einsight/NDde.dll" "$bin64/"

cat > "$root/.build/register.cs" <<EOF
string hklm = @"HKEY_LOCAL_MACHINE\SOFTWARE\", root = "$root", msbuild = "$msbuild";
Microsoft.Win32.Registry.SetValue(hklm + "Electric Cloud", "InstallPath", root);
Microsoft.Win32.Registry.SetValue(hklm + "Electric Cloud", "ElectricInsightInstallDir", root);
Microsoft.Win32.Registry.SetValue(hklm + @"Wow6432Node\Electric Cloud", "InstallPath", root);
Microsoft.Win32.Registry.SetValue(hklm + "MelvaRel", "InstallPath", root);
Microsoft.Win32.Registry.SetValue(hklm + @"Microsoft\MSBuild\ToolsVersions\12.0", "MSBuildToolsPath32", msbuild);
Microsoft.Win32.Registry.SetValue(hklm + @"Microsoft\MSBuild\ToolsVersions\12.0", "MSBuildToolsPath", msbuild);
System.Console.Write(Microsoft.Win32.Registry.GetValue(hklm + "MelvaRel", "InstallPath", ""));
EOF
got=$(csharp "$root/.build/register.cs" 2>&1)
[ "$got" = "$root" ] || { echo "install.sh: could not write Mono's registry: $got" >&2; exit 1; }
echo "Build tools stand-ins installed in $root"
