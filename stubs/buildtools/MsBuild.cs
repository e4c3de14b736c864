// Stand-in launcher for the MSBuild.exe the add-in finds through MSBuildToolsPath32: runs this
// machine's MSBuild ("dotnet msbuild", restoring packages first as Visual Studio does) with the
// same switches and the project path in this machine's form, and gives its output back with
// paths in Windows form, as MSBuild.exe prints them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

static class MsBuild
{
    public static int Run(string[] args)
    {
        var argv = new List<string> { "dotnet", "msbuild", "-restore" };
        // Switches (/name, /name:..., -...) are passed as they are; other arguments are paths.
        argv.AddRange(args.Select(a => Regex.IsMatch(a, "^(-|/[A-Za-z]+(:|$))") ? a : a.Replace('\\', '/')));
        bool stopped;
        return Tools.Run(argv, null, 0,
            line => Regex.Replace(line, @"(?<![\w:./\\])(/[^\s/\[\]():;,']+){2,}", m => m.Value.Replace('/', '\\')), out stopped);
    }
}
