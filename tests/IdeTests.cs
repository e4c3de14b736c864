using System.IO;
using Microsoft.Win32;
using Xunit;

namespace GalneNia.Tests
{
    /// <summary>The add-in inside the Visual Studio stand-in: menus, enabled state, settings, script.</summary>
    [Collection("IDE")]
    public class IdeTests
    {
        /// <summary>
        /// The add-in stores the toolbar's RowIndex and Position under this key.
        /// </summary>
        const string ToolbarKey = @"SOFTWARE\Electric Cloud\GalneNia\ecVS120\Toolbar";

        [Fact]
        public void LoadsItsMenusAndToolbarAndKeepsTheToolbarRow()
        {
            // Passing false means a missing key raises no error; the key is then seeded with row 2
            // for the add-in to keep.
            Registry.CurrentUser.DeleteSubKeyTree(ToolbarKey, false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ToolbarKey))
            {
                key.SetValue("RowIndex", 2, RegistryValueKind.DWord);
            }
            IdeRun ide = new IdeRun();
            // A script holding only a comment leaves no solution open, so build commands are off
            // and Help items on.
            ide.Run("# no solution");

            Assert.Contains("MenuBar|GalneNia|on", ide.Dump);
            Assert.Contains("MenuBar>GalneNia|Build Solution|off", ide.Dump);
            Assert.Contains("MenuBar>GalneNia|Clean Project|off", ide.Dump);
            Assert.Contains("MenuBar>GalneNia|Settings...|off", ide.Dump);
            Assert.Contains("MenuBar>GalneNia>Help|Help|on", ide.Dump);
            Assert.Contains("MenuBar>GalneNia>Help|About GalneNia|on", ide.Dump);
            Assert.Contains("Solution>GalneNia|Rebuild Solution|off", ide.Dump);
            Assert.Contains("Cross Project Multi Project>GalneNia|Build Project|off", ide.Dump);
            Assert.Contains("ObteTec|row 2", ide.Dump);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ToolbarKey))
            {
                Assert.Equal(2, key.GetValue("RowIndex"));
                // Besides keeping the row, the add-in writes the top docking position.
                Assert.Equal((int)Microsoft.VisualStudio.CommandBars.MsoBarPosition.msoBarTop, key.GetValue("Position"));
            }
        }

        [Fact]
        public void ProjectCommandsFollowTheSelection()
        {
            IdeRun ide = new IdeRun();
            string solution = ide.MakeSolution();
            // With App selected, project commands take its name, as in "Build App" and "Clean
            // App".
            ide.Environment["DEVENV_SELECT"] = "App";
            ide.Run("OpenSolution " + solution);

            Assert.Contains("MenuBar>GalneNia|Build Solution|on", ide.Dump);
            Assert.Contains("MenuBar>GalneNia|Build App|on", ide.Dump);
            Assert.Contains("Project>GalneNia|Clean App|on", ide.Dump);
            // Cancel Build stays off while no build runs.
            Assert.Contains("MenuBar>GalneNia|Cancel Build|off", ide.Dump);
        }

        [Fact]
        public void SettingsAreSavedOnCloseAndReadOnOpenAndTheScriptGoesOnPastErrors()
        {
            IdeRun ide = new IdeRun();
            string solution = ide.MakeSolution();
            // An unknown setting, a Set without a value and an unknown command each fail without
            // stopping the script, so the later BuildClass still takes effect.
            ide.Run("OpenSolution " + solution, "Set MaxAgents = 7", "Set NoSuchSetting = 1", "Set Resource", "Frobnicate",
                "Set BuildClass = first", "CloseSolution");
            string saved = File.ReadAllText(ide.In("App.sln.ecd"));
            Assert.Contains("<MaxAgents>7</MaxAgents>", saved);
            Assert.Contains("<BuildClass>first</BuildClass>", saved);
            Assert.Contains("Error: Command 'Frobnicate' not recognized", ide.Log);

            // Reopening reads the saved MaxAgents of 7 back, and saving again keeps it beside the
            // new BuildLabel.
            ide.Run("OpenSolution " + solution, "Set BuildLabel = second", "CloseSolution");
            saved = File.ReadAllText(ide.In("App.sln.ecd"));
            Assert.Contains("<MaxAgents>7</MaxAgents>", saved);
            Assert.Contains("<BuildLabel>second</BuildLabel>", saved);
        }
    }
}
