/*
 * Checks that Start Debugging, run through the add-in's command at startup, launches the debugger
 * without building when the project's output looks newer than its sources.
 */
using System;
using System.IO;
using Xunit;

namespace GalneNia.Tests
{
    /// <summary>Start Debugging through the stand-in's debugger and up-to-date check.</summary>
    [Collection("IDE")]
    public class DebugTests
    {
        [Fact]
        public void StartDebuggingRunsAnUpToDateProjectWithoutBuilding()
        {
            IdeRun ide = new IdeRun();
            string solution = ide.MakeSolution();
            Directory.CreateDirectory(ide.In("App/bin/Debug/net10.0"));
            File.WriteAllText(ide.In("App/bin/Debug/net10.0/App.dll"), "");
            // Dating the output a minute ahead of now makes it newer than every source, so the
            // up-to-date check passes.
            File.SetLastWriteTimeUtc(ide.In("App/bin/Debug/net10.0/App.dll"), DateTime.UtcNow.AddMinutes(1));
            File.WriteAllText(ide.In("App.sln.ecd"), "<SolutionSettings><F5Behavior>1</F5Behavior></SolutionSettings>");
            ide.Arguments = "\"" + solution + "\" /Command GalneNia.Connect.ECStartDebugging";
            ide.Run("Sleep 4000");

            Assert.Contains("Build is up-to-date", ide.Log);
            Assert.Contains("RunDebugger - END", ide.Log);
            // No acceleration run is logged, so no build took place.
            Assert.DoesNotContain("Launcher.RunElectrify", ide.Log);
            Assert.Contains("MenuBar>&Debug|&Start Debugging|off", ide.Dump);
        }
    }
}
