#!/bin/bash
# Stand-in for the build tools' installer: builds the stand-ins and lays out an install root the
# way the add-in looks for it, then registers it in Mono's registry (HKEY_LOCAL_MACHINE).
#   bash stubs/install.sh [<install root>]      (default: <repo>/.install)
# Paths go into the registry with forward slashes: the add-in appends "\i686_win32\..." to them,
# and Mono starts a program only when its path begins with "/".
# The toolchain the add-in virtualizes (Visual Studio, MSBuild, the SDKs) lies in <root>/../.windows/C:, beside
# the install root (roots under it are not roots) and named with the ':' that marks a drive path; values whose
# Windows form ends in a folder the add-in strips (\Common7\IDE\, \v8.1A\) keep that end with backslashes.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
root=${1:-$repo/.install}
mkdir -p "$root" && root=$(cd "$root" && pwd)

dotnet build "$repo/stubs/buildtools/buildtools.csproj" -c Release -nologo -v q -o "$root/.build/buildtools"
dotnet build "$repo/ObteTec/ObteTec.csproj" -c Release -nologo -v q -o "$root/.build/ObteTec"
dotnet build "$repo/stubs/einsight/einsight.csproj" -c Release -nologo -v q -o "$root/.build/einsight"

c=$(dirname "$root")/.windows/C:/Program\ Files\ \(x86\)
bin=$root/i686_win32/bin bin64=$root/i686_win32/64/bin msbuild=$c/MSBuild/12.0/Bin
mkdir -p "$bin" "$bin64" "$msbuild" "$c/Microsoft Visual Studio 12.0/Common7/IDE" "$c/Microsoft SDKs/Windows/v8.1A" \
    "$c/Microsoft.NET/SDK/v2.0" "$c/Windows Kits/8.0" "$c/Windows Kits/8.1" "$c/Windows Kits/10"
tool=$root/.build/buildtools/buildtools.exe
cp "$tool" "$bin/ecspawn.exe"
cp "$tool" "$bin64/electrify.exe"
cp "$tool" "$bin64/emake.exe"
cp "$tool" "$bin64/emake_largestack.exe"
cp "$tool" "$msbuild/msbuild.exe"
cp "$root/.build/ObteTec/"*.dll "$bin/"
cp "$root/.build/einsight/einsight.exe" "$bin64/"

cat > "$root/.build/register.cs" <<EOF
string hklm = @"HKEY_LOCAL_MACHINE\SOFTWARE\", root = "$root", msbuild = "$msbuild", c = "$c";
Microsoft.Win32.Registry.SetValue(hklm + "Electric Cloud", "InstallPath", root);
Microsoft.Win32.Registry.SetValue(hklm + "Electric Cloud", "ElectricInsightInstallDir", root);
Microsoft.Win32.Registry.SetValue(hklm + @"Wow6432Node\Electric Cloud", "InstallPath", root);
Microsoft.Win32.Registry.SetValue(hklm + "MelvaRel", "InstallPath", root);
Microsoft.Win32.Registry.SetValue(hklm + @"Microsoft\MSBuild\ToolsVersions\12.0", "MSBuildToolsPath32", msbuild);
Microsoft.Win32.Registry.SetValue(hklm + @"Microsoft\MSBuild\ToolsVersions\12.0", "MSBuildToolsPath", msbuild);
foreach (string vs in new[] { @"Microsoft\VisualStudio\12.0", @"Wow6432Node\Microsoft\VisualStudio\12.0" })
    Microsoft.Win32.Registry.SetValue(hklm + vs, "InstallDir", c + @"/Microsoft Visual Studio 12.0\Common7\IDE\");
Microsoft.Win32.Registry.SetValue(hklm + @"Microsoft\.NETFramework", "SDKInstallRootv2.0", c + @"/Microsoft.NET/SDK/v2.0\");
foreach (string kit in new[] { "KitsRoot 8.0", "KitsRoot81 8.1", "KitsRoot10 10" })
    Microsoft.Win32.Registry.SetValue(hklm + @"Microsoft\Windows Kits\Installed Roots", kit.Split(' ')[0], c + "/Windows Kits/" + kit.Split(' ')[1] + @"\");
Microsoft.Win32.Registry.SetValue(hklm + @"Microsoft\Microsoft SDKs\Windows\v8.1A", "InstallationFolder", c + @"/Microsoft SDKs/Windows\v8.1A\");
System.Console.Write(Microsoft.Win32.Registry.GetValue(hklm + "MelvaRel", "InstallPath", ""));
EOF
got=$(csharp "$root/.build/register.cs" 2>&1)
[ "$got" = "$root" ] || { echo "install.sh: could not write Mono's registry: $got" >&2; exit 1; }
echo "Build tools stand-ins installed in $root"
