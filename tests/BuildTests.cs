using System.IO;
using Xunit;

namespace GalneNia.Tests
{
    /// <summary>Accelerated builds run from the stand-in through the build tools' stand-ins.</summary>
    [Collection("IDE")]
    public class BuildTests
    {
        [Fact]
        public void BuildRunsTheSettingsCommandLineAndReportsEachMessage()
        {
            IdeRun ide = new IdeRun();
            string solution = ide.MakeSolution();
            string anno = IdeRun.Win(ide.In("anno.xml"));
            ide.Run("OpenSolution " + solution, "Set ClusterManager = localhost:8030", "Set AddEmakeRootsAutomatically = false",
                "Set MonitorBuild = false", "Set VirtualizeToolchain = false", "Set Root = " + IdeRun.Win(ide.Folder),
                "Set BuildLabel = nightly run", "Set BuildClass = ci", "Set Resource = big", "Set AnnotationFile = " + anno,
                "Set AnnotationDetail = file,registry", "Set MaxAgents = 3", "Set RegistryRoot = HKEY_CURRENT_USER\\Software\\Test",
                "Set ExcludeEnv = SECRET", "Set EMakeOptions = --emake-debug=j", "Set EnvironmentalVariables = FOO=bar",
                "BuildSolutionEA", "SaveOutputPane " + IdeRun.Win(ide.In("out.txt")));

            // The batch file written for the build shows each setting from the script as an emake
            // option.
            string batch = File.ReadAllText(ide.In("App_ec.bat"));
            Assert.Contains("set FOO=bar", batch);
            Assert.Contains(" --emake-cm=localhost:8030 ", batch);
            Assert.Contains(" --emake-root=" + IdeRun.Win(ide.Folder) + " ", batch);
            // The build label holds a space, so it is quoted while the other values are not.
            Assert.Contains(" --emake-build-label=\"nightly run\" --emake-class=ci --emake-resource=big --emake-annofile=" + anno, batch);
            // Only file,registry was set, yet the expected value also has "basic" in front, and
            // --emake-jobcache=cl appears with no setting behind it.
            Assert.Contains(" --emake-annodetail=basic,file,registry --emake-jobcache=cl --emake-maxagents=3", batch);
            Assert.Contains(" --emake-reg-roots=HKEY_CURRENT_USER\\Software\\Test --emake-exclude-env=SECRET --emake-debug=j ", batch);
            // The platform name "Any CPU" holds a space and is written with escaped quotes inside
            // the property list.
            Assert.Contains(" /t:build /p:Configuration=Debug,Platform=\\\"Any CPU\\\"", batch);
            Assert.True(File.Exists(ide.In("anno.xml")));

            string output = File.ReadAllText(ide.In("out.txt"));
            // The generated Program.cs has one error and one warning, and both reach the output
            // pane.
            Assert.Contains("error CS0029", output);
            Assert.Contains("1 error(s), 1 warning(s)", output);
            // The cluster manager is set here, so the warning about running without acceleration
            // is absent.
            Assert.DoesNotContain("without acceleration", output);
            Assert.Contains("Error List|Error|error CS0029: Cannot implicitly convert type 'int' to 'string' |" + IdeRun.Win(ide.In("App/Program.cs")) + "|6|20", ide.Dump);
            Assert.Contains("Error List|Warning|warning CS0219: The variable 'unused' is assigned but its value is never used |" + IdeRun.Win(ide.In("App/Program.cs")) + "|5|13", ide.Dump);
        }

        [Fact]
        public void ABuildWithoutAccelerationAfterOneThatGatheredRootsStillRuns()
        {
            IdeRun ide = new IdeRun();
            string solution = ide.MakeSolution();
            // A profile folder with a drive gives the first build a root to gather.
            ide.Environment["USERPROFILE"] = IdeRun.Win(ide.In("C:/Users/me"));
            Directory.CreateDirectory(ide.In("C:/Users/me"));
            // The first build gathers roots, the sleep lets it end, and clearing ClusterManager
            // makes the second build run without acceleration.
            ide.Run("OpenSolution " + solution, "Set ClusterManager = localhost:8030", "Set MonitorBuild = false",
                "Set VirtualizeToolchain = false", "Set AddEmakeRootsAutomatically = true", "Set PromptToAddEmakeRoots = false",
                "BuildSolutionEA", "Sleep 20000", "Set ClusterManager =", "BuildSolutionEA");

            Assert.Contains("AddSolutionRoots mAddedRoots = True", ide.Log);
            // The second build rewrote the batch file, and with no cluster manager it carries no
            // --emake-cm option.
            Assert.DoesNotContain("--emake-cm=", File.ReadAllText(ide.In("App_ec.bat")));
        }

        [Fact]
        public void ABuildWhoseBatchFileCannotBeWrittenDoesNotBlockTheNextOne()
        {
            IdeRun ide = new IdeRun();
            string solution = ide.MakeSolution();
            // A directory at the batch file's path makes writing the batch file fail on every
            // build.
            Directory.CreateDirectory(ide.In("App_ec.bat"));
            ide.Run("OpenSolution " + solution, "BuildSolutionEA", "BuildSolutionEA", "SaveOutputPane " + IdeRun.Win(ide.In("out.txt")));

            // Each build clears the pane: it shows the second build's own failure, not a refusal as already running.
            Assert.Contains("Error [LaunchProcess]", File.ReadAllText(ide.In("out.txt")));
        }

        [Fact]
        public void RebuildProjectTargetsTheSelectedProject()
        {
            IdeRun ide = new IdeRun();
            ide.Arguments = "\"" + ide.MakeSolution() + "\" /Command GalneNia.Connect.ECRebuildProject";
            // DEVENV_SELECT selects the App project, so the command targets it rather than the
            // whole solution.
            ide.Environment["DEVENV_SELECT"] = "App";
            ide.Run("Sleep 25000");

            // A project rebuild shows up as the target "App:rebuild".
            Assert.Contains(" /t:App:rebuild ", File.ReadAllText(ide.In("App_ec.bat")));
        }

        [Fact]
        public void CleanSolutionFromTheScriptWaitsForTheCleanToEnd()
        {
            IdeRun ide = new IdeRun();
            ide.Run("OpenSolution " + ide.MakeSolution(), "CleanSolutionEA", "SaveOutputPane " + IdeRun.Win(ide.In("out.txt")));

            Assert.Contains(" /t:clean ", File.ReadAllText(ide.In("App_ec.bat")));
            string output = File.ReadAllText(ide.In("out.txt"));
            // With no settings given, the pane opens with the warning that the build runs without
            // acceleration.
            Assert.StartsWith("Warning: Build is running without acceleration", output);
            Assert.Contains("0 error(s), 0 warning(s)", output);
        }
    }
}
