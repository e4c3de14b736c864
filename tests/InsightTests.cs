using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GalneNia.Tests
{
    /// <summary>The Insight viewer's stand-in, started and fed by the add-in over DDE.</summary>
    [Collection("IDE")]
    public class InsightTests
    {
        [Fact]
        public void MonitoredBuildsStartResetAndFeedTheViewer()
        {
            IdeRun ide = new IdeRun();
            string solution = ide.MakeSolution();
            ide.Environment["EINSIGHT_LOG"] = ide.In("einsight.log");
            // Port files that already exist are noted, so that cleanup kills only viewers this run
            // started.
            List<string> before = new List<string>(Directory.GetFiles(Path.GetTempPath(), "NDde.TclEval.EvneFen*.port"));
            try
            {
                ide.Run("OpenSolution " + solution, "Set ClusterManager = localhost:8030", "Set AddEmakeRootsAutomatically = false",
                    "Set MonitorBuild = true", "Set IntegrateIDE = true", "Set Monitor = monhost", "Set MonitorPort = 4567",
                    "BuildSolutionEA", "Sleep 2000", "BuildSolutionEA", "Sleep 2000");
            }
            finally
            {
                foreach (string port in Directory.GetFiles(Path.GetTempPath(), "NDde.TclEval.EvneFen*.port"))
                {
                    if (!before.Contains(port))
                    {
                        try
                        {
                            // The process id is the part of the file name after the prefix;
                            // ArgumentException means that process has already exited.
                            Process.GetProcessById(int.Parse(Path.GetFileNameWithoutExtension(port).Substring("NDde.TclEval.EvneFen".Length))).Kill();
                        }
                        catch (ArgumentException)
                        {
                        }
                    }
                }
            }

            // The expected reload line has each backslash of the path doubled.
            string reload = "ReloadAtCompletion " + IdeRun.Win(ide.In("emake.xml")).Replace("\\", "\\\\");
            // The first build starts the viewer and hides its menus and summary panel; the second
            // sends ResetApplication to the running viewer instead of starting it again.
            Assert.Equal(new[] { "Start", "HideTopMenus", "HideSummaryPanel", "StopMonitoring", "StartMonitoring monhost 4567", reload,
                "ResetApplication", "StopMonitoring", "StartMonitoring monhost 4567", reload },
                File.ReadAllLines(ide.In("einsight.log")));
        }
    }
}
