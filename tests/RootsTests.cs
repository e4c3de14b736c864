/*
 * Drives a full accelerated build of a generated three-project C++ solution through an IDE run,
 * then checks which folders and registry roots reach the generated batch file. WriteProject writes
 * minimal project files; the test then writes a solution whose configuration mapping sends each
 * project down a different path, turns on the debug log, clears the add-in's preload state and
 * runs a scripted list of IDE commands. Afterwards it reads the debug log and the batch file
 * written beside the solution.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace GalneNia.Tests
{
    /// <summary>Build roots gathered from a C++ project through the helper library VSApi12.dll.</summary>
    [Collection("IDE")]
    public class RootsTests
    {
        /// <summary>Writes C:/Sol/name/name.vcxproj with one Win32 configuration and the given body.</summary>
        static void WriteProject(IdeRun ide, string name, string configuration, string body)
        {
            // The folder must exist before File.WriteAllText can create the project file inside
            // it.
            Directory.CreateDirectory(ide.In("C:/Sol/" + name));
            // Only one ProjectConfiguration is declared, with platform Win32, and the body follows
            // it inside the Project element.
            File.WriteAllText(ide.In("C:/Sol/" + name + "/" + name + ".vcxproj"), "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">" +
                "<ItemGroup><ProjectConfiguration Include=\"" + configuration + "|Win32\"><Configuration>" + configuration + "</Configuration>" +
                "<Platform>Win32</Platform></ProjectConfiguration></ItemGroup>" + body + "</Project>");
        }

        [Fact]
        public void AcceleratedBuildGathersTheCppProjectsRootsAndTheToolchain()
        {
            IdeRun ide = new IdeRun();
            Directory.CreateDirectory(ide.In("C:/Inc"));
            Directory.CreateDirectory(ide.In("C:/Inc2"));
            Directory.CreateDirectory(ide.In("C:/Sol/App/src"));
            File.WriteAllText(ide.In("C:/Sol/App/src/main.cpp"), "int main() { return 0; }\n");
            // IntDir depends on $(Configuration); the include path ..\..\Inc, taken from
            // C:/Sol/App, resolves to C:/Inc, which the batch file must later list.
            WriteProject(ide, "App", "Debug", "<PropertyGroup><IntDir>obj\\$(Configuration)\\</IntDir></PropertyGroup>" +
                "<ItemDefinitionGroup><ClCompile><AdditionalIncludeDirectories>..\\..\\Inc</AdditionalIncludeDirectories></ClCompile></ItemDefinitionGroup>" +
                "<ItemGroup><ClCompile Include=\"src\\main.cpp\" /></ItemGroup>");
            // Lib builds its Release configuration in the solution's Debug; Old has no configuration for its x64.
            WriteProject(ide, "Lib", "Release",
                "<ItemDefinitionGroup><ClCompile><AdditionalIncludeDirectories>..\\..\\Inc2</AdditionalIncludeDirectories></ClCompile></ItemDefinitionGroup>");
            // Old declares only Debug|Win32, while the solution asks it for Debug|x64.
            WriteProject(ide, "Old", "Debug", "");
            string guid = "{AAAAAAAA-0000-0000-0000-000000000001}", lib = "{AAAAAAAA-0000-0000-0000-000000000002}", old = "{AAAAAAAA-0000-0000-0000-000000000003}";
            // Each project's GUID ties its Project line to its ActiveCfg line, which picks the
            // project configuration used for the solution's single Debug|Win32 configuration.
            File.WriteAllText(ide.In("C:/Sol/App.sln"), "Microsoft Visual Studio Solution File, Format Version 12.00\n" +
                "Project(\"{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}\") = \"App\", \"App\\App.vcxproj\", \"" + guid + "\"\nEndProject\n" +
                "Project(\"{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}\") = \"Lib\", \"Lib\\Lib.vcxproj\", \"" + lib + "\"\nEndProject\n" +
                "Project(\"{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}\") = \"Old\", \"Old\\Old.vcxproj\", \"" + old + "\"\nEndProject\n" +
                "Global\n\tGlobalSection(SolutionConfigurationPlatforms) = preSolution\n\t\tDebug|Win32 = Debug|Win32\n\tEndGlobalSection\n" +
                "\tGlobalSection(ProjectConfigurationPlatforms) = postSolution\n\t\t" + guid + ".Debug|Win32.ActiveCfg = Debug|Win32\n" +
                "\t\t" + lib + ".Debug|Win32.ActiveCfg = Release|Win32\n\t\t" + old + ".Debug|Win32.ActiveCfg = Debug|x64\n\tEndGlobalSection\nEndGlobal\n");
            // Sends the debug log to a known file, which is read back after the run.
            ide.Environment["GALNENIA_VSAPI_DEBUG_LOG"] = ide.In("vsapi.log");
            // A first start: the add-in is set up (ext_cm_UISetup) before it is connected for the session.
            using (RegistryKey preload = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\VisualStudio\12.0\PreloadAddinState"))
            {
                // Passing false keeps DeleteValue from throwing when the value is already absent.
                preload.DeleteValue("GalneNia.Connect", false);
            }
            // Commands run in order: the settings are applied after the solution opens and before
            // BuildSolutionEA, and Sleep comes last, after the build is started.
            ide.Run("OpenSolution " + IdeRun.Win(ide.In("C:/Sol/App.sln")), "Set ClusterManager = localhost:8030", "Set MonitorBuild = false",
                "Set AddEmakeRootsAutomatically = true", "Set PromptToAddEmakeRoots = false", "Set VirtualizeToolchain = true",
                "BuildSolutionEA", "Sleep 20000");

            // Besides a clean exit, the IDE log must show build progress.
            Assert.Equal(0, ide.ExitCode);
            Assert.Contains("Tick progress", ide.Log);
            string vsapiLog = File.ReadAllText(ide.In("vsapi.log"));
            // The log records the include directory exactly as written in the project, still
            // relative.
            Assert.Contains("DIRECTORY|C/C++.AdditionalIncludeDirectories|..\\..\\Inc", vsapiLog);
            // The end marker followed by a newline must be the last text, so the log was finished
            // after writing.
            Assert.EndsWith("VSApi LOG END" + System.Environment.NewLine, vsapiLog);
            string batch = File.ReadAllText(ide.In("C:/Sol/App_ec.bat"));
            // Each root is written as the path followed by a backslash and a semicolon; Inc2 can
            // only come from Lib's Release configuration.
            Assert.Contains(ide.In("C:/Sol/") + "\\;", batch);
            Assert.Contains(ide.In("C:/Inc/") + "\\;", batch);
            Assert.Contains(ide.In("C:/Inc2/") + "\\;", batch);
            // With VirtualizeToolchain on, the batch also names the toolchain folder and passes
            // the SDK key as a registry root.
            Assert.Contains("Microsoft Visual Studio 12.0", batch);
            Assert.Contains("--emake-reg-roots=\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Microsoft SDKs\\Windows\"", batch);
        }
    }
}
