using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace GalneNia.Tests
{
    /// <summary>
    /// Starts the Visual Studio stand-in with the add-in loaded, as stubs/start.sh does, on a
    /// script the add-in runs (GALNENIA_TEST_SCRIPT), and reads back what the run left.
    /// </summary>
    class IdeRun
    {
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        public readonly string Folder = TestSupport.MakeScratch("App");
        public readonly Dictionary<string, string> Environment = new Dictionary<string, string>();
        public string Arguments = "";
        public string Dump = "";
        public string Log = "";
        public int ExitCode = -1;

        /// <summary>A path in the Windows form Visual Studio hands the add-in.</summary>
        public static string Win(string path)
        {
            return path.Replace('/', '\\');
        }

        public string In(string name)
        {
            return Path.Combine(Folder, name);
        }

        /// <summary>A C# solution whose one project has one error and one warning.</summary>
        public string MakeSolution()
        {
            File.WriteAllText(In("App/App.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><OutputType>Exe</OutputType>" +
                "<TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
            File.WriteAllText(In("App/Program.cs"), "class Program\n{\n    static void Main()\n    {\n        int unused = 1;\n        string s = 5;\n    }\n}\n");
            string guid = "{11111111-2222-3333-4444-555555555555}";
            File.WriteAllText(In("App.sln"), "Microsoft Visual Studio Solution File, Format Version 12.00\n" +
                "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"App\", \"App\\App.csproj\", \"" + guid + "\"\nEndProject\n" +
                "Global\n\tGlobalSection(SolutionConfigurationPlatforms) = preSolution\n\t\tDebug|Any CPU = Debug|Any CPU\n\tEndGlobalSection\n" +
                "\tGlobalSection(ProjectConfigurationPlatforms) = postSolution\n\t\t" + guid + ".Debug|Any CPU.ActiveCfg = Debug|Any CPU\n" +
                "\t\t" + guid + ".Debug|Any CPU.Build.0 = Debug|Any CPU\n\tEndGlobalSection\nEndGlobal\n");
            return Win(In("App.sln"));
        }

        /// <summary>Runs the script's lines and waits for the stand-in to close.</summary>
        public void Run(params string[] script)
        {
            File.WriteAllLines(In("script.txt"), script);
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Repo, "stubs/devenv/bin/Debug/net48/devenv.exe") + "\" " + Arguments);
            start.UseShellExecute = false;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["DEVENV_ADDINS"] = Path.Combine(Repo, "GalneNia/bin/Debug/net48");
            start.EnvironmentVariables["GALNENIA_TEST_SCRIPT"] = In("script.txt");
            start.EnvironmentVariables["GALNENIA_DEBUG_LEVEL"] = "3";
            start.EnvironmentVariables["GALNENIA_DEBUG_LOG"] = In("log.txt");
            start.EnvironmentVariables["DEVENV_DUMP"] = In("dump.txt");
            foreach (KeyValuePair<string, string> pair in Environment)
            {
                start.EnvironmentVariables[pair.Key] = pair.Value;
            }
            using (Process process = Process.Start(start))
            {
                // A stand-in left waiting on a dialog is stopped; the assertions judge what it left.
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                }
                process.WaitForExit();
                ExitCode = process.ExitCode;
            }
            Dump = File.Exists(In("dump.txt")) ? File.ReadAllText(In("dump.txt")) : "";
            Log = File.Exists(In("log.txt")) ? File.ReadAllText(In("log.txt")) : "";
        }
    }
}
