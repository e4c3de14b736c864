/*
 * A fixed-size help dialog whose captions come from the main instance's string lookup and whose
 * two link labels open fixed web pages through the shell. On load it reads an install path from a
 * registry key under the local machine hive and builds from it the path to a check tool; both
 * tool-running methods return early while that path is empty. Ctrl-clicking the forum caption
 * moves the logger's debug level one step through 0 to 4 and closes the dialog. Ctrl-clicking the
 * documentation caption turns logging off and then sets the stored level to LOG_ERRORS.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;

namespace GalneNia
{
    public partial class HelpDialog : Form
    {
        /// <summary>
        /// Stays empty until HelpDialog_Load finds an install path.
        /// </summary>
        private String m_VSPCheckPath = "";
        /// <summary>
        /// Static, so the level reached by cycling survives closing and reopening the dialog; it
        /// starts at 2.
        /// </summary>
        private static int mDebugLevel = 2;

        public HelpDialog()
        {
            this.InitializeComponent();
            this.Text = Main.m_MainInstance.GetString("HelpDialogCaption");
            this.grpResources.Text = Main.m_MainInstance.GetString("ResourcesCaption");
            this.lblAsk.Text = Main.m_MainInstance.GetString("CommunityForumCaption");
            this.lblDocs.Text = Main.m_MainInstance.GetString("OnlineDocumentationCaption");
        }

        private void lblAskOnline_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Process.Start with a URL hands it to the shell's default handler.
            Process.Start("http://ask.vendor.example");
        }

        private void lblDocsOnline_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start("https://docs.vendor.example/docs/accelerator/latest/");
        }

        private void button1_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Uploading data to ObteTec...", "ObteTec");
        }

        private void button2_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Visual Studio Installation Status Report:" + Environment.NewLine +
                "A listing of the ObteTec Visual Studio add-ins/packages and a list of all installed applications" +
                Environment.NewLine + Environment.NewLine +
                "Solution && Project Files:" + Environment.NewLine +
                "The solution and project files and their included files. e.g." + Environment.NewLine +
                "*.sln *.*proj *.rules *.*props *.targets" + Environment.NewLine +
                "No source files are uploaded (.cpp, .cs, etc)" + Environment.NewLine + Environment.NewLine +
                "Annotation File:" + Environment.NewLine +
                "The annotation file produced by emake. This is log of all the jobs in your build and the dependencies between them." +
                Environment.NewLine + Environment.NewLine +
                "Visual Studio Build Log:" + Environment.NewLine +
                "The Visual Studio build output." +
                Environment.NewLine, "ObteTec");
        }

        /// <summary>
        /// Runs the check tool through clusterexec.exe, located by CommandHandler.InPath. It
        /// captures the tool's standard output, echoes it to the console and writes it to
        /// output.log under TMP. It returns false without running anything if either path is
        /// missing.
        /// </summary>
        private bool RunVSPCheckOnCluster()
        {
            if (m_VSPCheckPath.Length == 0)
                return false;

            string cePath = CommandHandler.InPath("clusterexec.exe");
            if (cePath.Length == 0 || !File.Exists(cePath))
            {
                return false;            
            }

            Process p = new Process();
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.FileName = cePath;
            p.StartInfo.Arguments = m_VSPCheckPath;

            p.Start();
            StreamWriter sw = new StreamWriter(System.Environment.GetEnvironmentVariable("TMP") + "\\output.log");
            // Output is read to the end before WaitForExit, so a full output pipe cannot stall the
            // child while this side waits.
            string text = p.StandardOutput.ReadToEnd();
            Console.Write(text);
            sw.Write(text);
            sw.Close();
            p.WaitForExit();
            return true;
        }

        private void RunVSPCheck(object sender, EventArgs e)
        {
            if (m_VSPCheckPath.Length > 0)
            {
                Process p = new Process();
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.FileName = m_VSPCheckPath;
                String temp = System.Environment.GetEnvironmentVariable("TMP");
                temp += "\\outputec.log";
                // The log file path is the tool's only argument. The process handle is closed
                // right after starting, without waiting for the tool to finish.
                p.StartInfo.Arguments = temp;
                p.Start();
                p.Close();
            }
        }

        private void HelpDialog_Load(object sender, EventArgs e)
        {
            // OpenSubKey returns null when the key is absent, and the path then stays empty.
            RegistryKey reg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\MelvaRel");
            if (reg != null)
            {
                m_VSPCheckPath = (String)reg.GetValue("InstallPath","");
                // The suffix is added only to a non-empty install path, so a missing value leaves
                // the path empty rather than a bare relative suffix.
                if (m_VSPCheckPath != null && m_VSPCheckPath.Length > 0)
                {
                    m_VSPCheckPath += "\\i686_win32\\unsupported\\vspcheck.exe";
                }
                reg.Close();
            }
        }

        private void SetDebugLevel()
        {
            // When logging is being switched off, this message is written before the new level is
            // applied, while the old level still holds.
            if (mDebugLevel == (int)Logger.LEVEL.OFF)
            {
                Logger.GetInstance().LogError("DEBUG: OFF");
            }
            Logger.GetInstance().SetDebugLevel(mDebugLevel);
            Logger.GetInstance().Show();
            Logger.GetInstance().LogError("DEBUG: Setting level " + mDebugLevel);
        }

        private void lblAsk_Click(object sender, EventArgs e)
        {
            if (ModifierKeys == Keys.Control)
            {
                // Modulo 5 wraps the level: 2, 3, 4, 0, 1, 2. The comparison above is exact
                // equality, so Control must be the only modifier held.
                mDebugLevel = (mDebugLevel + 1) % 5;
                SetDebugLevel();
                this.Close();
            }
        }

        private void lblDocs_Click(object sender, EventArgs e)
        {
            if (ModifierKeys == Keys.Control)
            {
                mDebugLevel = (int)Logger.LEVEL.OFF;
                SetDebugLevel();
                // After the logger is switched off, the stored level becomes LOG_ERRORS, so the
                // next Ctrl-click on the forum caption moves one step past it.
                mDebugLevel = (int)Logger.LEVEL.LOG_ERRORS;
                this.Close();
            }
        }
    }
}
