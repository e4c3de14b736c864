/*
 * Main is the add-in's central object for Visual Studio, reached by other classes through the
 * static m_MainInstance. OnConnection stores the DTE, detects the IDE version, builds the registry
 * root, finds or creates the output pane named by a translated title, and then creates Commands.
 * The host then calls CreateEvents and OnStartupComplete, and OnDisconnection tears things down in
 * reverse. Per-solution settings are read and written as XML in a file next to the solution, so
 * LoadSettings has to run before SaveSettings or SetF5Behavior can use them. When unit testing is
 * on, message boxes and queries are routed to the pane or the log instead of being shown.
 */
using System;
using System.Resources;
using System.Drawing;
using System.Windows.Forms;
using EnvDTE;
using GalneNia;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using System.Collections.Generic;
using Process = System.Diagnostics.Process;
using Thread = System.Threading.Thread;

namespace GalneNia
{
    public sealed class Main : IDisposable
    {
        // Singleton
        public static Main m_MainInstance = null;

        public enum vs_versions
        {
            /// <summary>
            /// This is the default value (0), so mVSVersion keeps it until SetVSVersion finds a
            /// match.
            /// </summary>
            ecVSUnknown = 0,
            ecVS80 = 1,      // VS 2005
            ecVS90 = 2,      // VS 2008
            ecVS100 = 3,     // VS 2010
            ecVS110 = 4,     // VS 2012
            ecVS120 = 5,     // VS 2013
            ecVS140 = 6,     // VS 2015
            ecVS150 = 7,     // VS 2017
            ecVS160 = 8      // VS 2019
        }

        public static string g_ProductName = "VS IDE Add-in";

       public Main()
        {
            m_MainInstance = this;
        }

        /// <summary>
        /// Only the commands are disposed here; events and the VS API are released by
        /// OnDisconnection.
        /// </summary>
        public void Dispose()
        {
            if (m_Commands != null) m_Commands.Dispose();
        }

        /// <summary>
        /// Writes the value as given, with no newline added. The caller owns the stream and must
        /// close it.
        /// </summary>
        public static void AddText(StreamWriter fs, String value)
        {
            Logger.GetInstance().LogInfo2("Main.AddText - ENTER");

            fs.Write(value);

            Logger.GetInstance().LogInfo2("Main.AddText - EXIT");
        }

        // This the key thing to connect to the build engine.  Singleton access.
        public DDEClient m_DDClient;
        // This the key thing to connect to Visual Studio.  Singleton access.
        public VSApi mVSApi;
        // This the key thing to connect to Visual Studio.  Singleton access.
        public DTE m_DTE;
        public Commands m_Commands;
        private vs_versions mVSVersion;
        /// <summary>
        /// Stays "Unknown" when SetVSVersion finds no match. OnStartupComplete passes it into the
        /// Warning009 text.
        /// </summary>
        private string mVSVersionString = "Unknown";
        /// <summary>
        /// Read from GALNENIA_TEST_SCRIPT in OnStartupComplete before the test thread starts, then
        /// read by RunTest on that thread.
        /// </summary>
        private string mCommandFile = null;
        /// <summary>
        /// Null until LoadSettings or SetSolutionSettings runs. SaveSettings returns "" while it is
        /// null.
        /// </summary>
        private SolutionSettings m_SolutionSettings = null;
        private int mBuildID;
        private ResourceManager m_ResourceMgr;
        private Font m_Font;
        private string m_RegRoot;
        /// <summary>
        /// Created by CreateEvents. While it is null, IsOpen returns false and UpdateMenuItems
        /// cannot run.
        /// </summary>
        private Events m_Events;
        private OutputWindowPane m_OutputWindowPane;
        /// <summary>
        /// Keeps "Undefined" until OnConnection reaches its end, so message boxes shown earlier in
        /// OnConnection carry this title.
        /// </summary>
        private string m_MessageBoxTitle = "Undefined";
        /// <summary>
        /// Null until SetSolutionSettingsFileName runs, and "" when the solution has no file name.
        /// </summary>
        private string m_SettingsFileName;
        /// <summary>
        /// Set from the presence of EC_UNIT_TESTING in OnConnection.
        /// </summary>
        private bool mUnitTesting = false;
        private bool m_ProjectsChanged = false;
        public bool m_OnStartupComplete = false;
        public bool ProjectsHaveChanged()
        {
            return m_ProjectsChanged;
        }

        public void SetProjectsHaveChanged(bool value)
        {
            m_ProjectsChanged = value;
        }

        public bool StartupCompleted() { return m_OnStartupComplete; }

        public bool getUnitTesting() { return mUnitTesting; }
        private string m_ObteTec = "ObteTec";
        
        /// <summary>
        /// The binding string in scope::key form, compared against and assigned to command bindings
        /// by IsBoundToF5, AssignF5 and SetF5Behavior.
        /// </summary>
        public string mF5Key = "Global::F5";
        public string mStartDebugCommand = "Debug.Start";
        public string mStartDebuggingCommand = "GalneNia.Connect.ECStartDebugging";

        public int GetBuildID()
        {
            return mBuildID;
        }

        /// <summary>
        /// Depth-first search by UniqueName. It checks the project itself, then recurses into each
        /// item's SubProject and returns the first match. It returns null when nothing under the
        /// project matches.
        /// </summary>
        public Project FindProject(Project project, string name)
        {
            Logger.GetInstance().LogInfo1("CommandHandler.FindProject - Project " + project.UniqueName);

            if (name == project.UniqueName)
            {
                return project;
            }
            
            if (project.ProjectItems != null)
            {
                foreach (ProjectItem item in project.ProjectItems)
                {
                    if (item.SubProject != null)
                    {
                        Project p = FindProject(item.SubProject, name);
                        if (p != null)
                        {
                            return p;
                        }
                    }
                }
            }
            return null;
        }

        public bool IsOpen()
        {
            return (m_Events != null && m_Events.IsOpen());
        }

        public void SetBuildID(int build_id)
        {
            mBuildID = build_id;
        }

        public Commands GetCommands()
        {
            return m_Commands;
        }

        public string GetSettingsFileName()
        {
            return m_SettingsFileName;
        }

        /// <summary>
        /// Compares the exact strings, braces and uppercase included. For example
        /// "{66a2671d-8fb5-11d2-aa7e-00c04f688dde}" in lowercase does not match, so it returns
        /// true. Any other GUID, or an empty string, also returns true.
        /// </summary>
        public bool IsBuildableProject(string projectGUID)
        {
            if (projectGUID == "{66A2671D-8FB5-11D2-AA7E-00C04F688DDE}" ||
                projectGUID == "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}" ||
                projectGUID == "{67294A52-A4F0-11D2-AA88-00C04F688DDE}")
            {
                return false;
            }
            return true;
        }

        public OutputWindowPane GetOutputWindowPane()
        {
            return m_OutputWindowPane;
        }

        /// <summary>
        /// m_CommandHandler is checked for null, but m_Commands itself must exist, and only a
        /// startup OnConnection creates it.
        /// </summary>
        public void ReloadAnno()
        {
            if (m_Commands.m_CommandHandler != null)
            {
                m_Commands.m_CommandHandler.ReloadAnno();
            }
        }

        public SolutionSettings GetSolutionSettings()
        {
            return m_SolutionSettings;
        }
        public void SetSolutionSettings(SolutionSettings settings)
        {
            m_SolutionSettings = settings;
        }

        /// <summary>
        /// Only a startup or UI setup connection builds the IDE state. For any other connection
        /// m_Commands stays null and every member that uses it cannot run.
        /// </summary>
        public void OnConnection(DTE dte, bool startup)
        {
            // Not nice, but who cares.
            mUnitTesting = (Environment.GetEnvironmentVariable("EC_UNIT_TESTING") != null);

            // Creates a Logger when GetInstance() has none. This happens before the startup check,
            // so non-startup connections get one too. The object is not kept here.
            if (Logger.GetInstance() == null)
            {
                new Logger();
            }

            if (!startup)
            {
                return;
            }

            try
            {
                m_DTE = dte;

                // Reads m_DTE.Version, so it must follow the assignment above.
                SetVSVersion();

                mVSApi = new VSApi(m_DTE);

                m_Font = SystemFonts.DialogFont;

                m_RegRoot = @"SOFTWARE\Electric Cloud\GalneNia\";
                // Appending the enum uses its name. For example, with version "10.0" the root ends
                // in "\GalneNia\ecVS100", and the next steps add "\Toolbar". An unmatched version
                // gives "...\ecVSUnknown\Toolbar".
                m_RegRoot = m_RegRoot + GetVSVersion();
                Logger.GetInstance().LogInfo1("VS version=" + GetVSVersion());

                Logger.GetInstance().LogInfo1("Main.OnConnection - ENTER");

                m_RegRoot = m_RegRoot + @"\Toolbar";

                EnvDTE.OutputWindow outputWindow;
                // Every return inside this try skips the Commands creation after it and leaves
                // m_Commands null. An exception caught below does not skip it.
                try
                {
                    outputWindow = ((EnvDTE.OutputWindow) m_DTE.Windows.Item(EnvDTE.Constants.vsWindowKindOutput).Object);
                }
                catch (ArgumentException)
                {
                    return;
                }
                if (outputWindow == null)
                {
                    // Shown before m_MessageBoxTitle is set, so its title is "Undefined". In
                    // unit-test mode it goes to Output, which writes nothing because no pane
                    // exists yet.
                    ShowMessageBox("Error: ObteTec converter has failed to get output window");
                    return;
                }
                // Must come before any GetString call, because GetString returns the bare key
                // while there is no resource manager.
                if (!SetupTranslation())
                {
                    ShowMessageBox("Error: ObteTec converter has failed to get translations");
                    return;
                }

                String title;
                try
                {
                    title = GetString("MessageECBuildPaneTitle");
                }
                catch (System.Exception ee)
                {
                    // On a first connection no pane is set yet, so Output drops this message.
                    Output("ObteTec converter has failed to load resources:\n" + ee.Message);
                    
                    return;
                }

                if (outputWindow.OutputWindowPanes == null)
                {
                    Output("ObteTec converter has failed to get output window panes");
                    return;
                }
                // An existing pane with the same title is reused, so a reconnect does not add a
                // second pane.
                foreach( OutputWindowPane o in outputWindow.OutputWindowPanes)
                {
                    if (o.Name == title)
                    {
                        m_OutputWindowPane = o;
                        break;
                    }
                }
                if (m_OutputWindowPane == null)
                {
                    m_OutputWindowPane = outputWindow.OutputWindowPanes.Add(title);
                }
                if (m_OutputWindowPane == null)
                {
                    Output("ObteTec converter has failed to create an output window pane");
                    return;
                }

                // Set only after the pane exists; all error paths above return before this point.
                m_MessageBoxTitle = GetString("MessageBoxTitle");

                Logger.GetInstance().LogInfo1("Main.OnConnection - EXIT");
            }
            catch (System.Exception ex)
            {
                Output("ObteTec converter has failed to load:\n" + ex.Message);
            }

            // Runs after the try, so Commands is created even when an exception was caught above,
            // as long as no early return was taken.
            m_Commands = new Commands(m_DTE);
        }


        // Call this from the OnStartupComplete event
        public void CreateEvents()
        {
            m_Events = new Events(m_DTE);
        }

        public void OnDisconnection()
        {
            Logger.GetInstance().LogInfo1("Main.OnDisconnection - ENTER");
            if (m_Events != null) m_Events.CleanUp();
            if (m_Commands != null) m_Commands.CleanUp();
            // Events and commands are cleaned up before the VS API is closed. Only a startup
            // connection that got that far has one.
            if (mVSApi != null) mVSApi.Close();
        }

        // After this event "OnStartupComplete" has fired we can
        // call various IDE interfaces.
        public void OnStartupComplete()
        {
            Logger.GetInstance().Init();

            // mCommandFile is assigned before the thread starts, so RunTest sees the script path.
            mCommandFile = Environment.GetEnvironmentVariable("GALNENIA_TEST_SCRIPT");
            if (mCommandFile != null)
            {
                Logger.GetInstance().LogInfo1("OnStartupComplete..RunTest");
                Thread thread = new Thread(new ThreadStart(RunTest));
                thread.Start();
            }

            // Warns in the log when a command handler exists but reports an empty emake path. The
            // VS version string fills the Warning009 format.
            if (m_Commands != null && m_Commands.m_CommandHandler != null && m_Commands.m_CommandHandler.GetEmakePath().Length == 0)
            {
                Logger.GetInstance().LogError(String.Format(GetString("Warning009"), GetVSVersionString()));
            }

            m_OnStartupComplete = true;
        }

        /// <summary>
        /// Like ReloadAnno, this needs m_Commands to exist.
        /// </summary>
        public void OnInsightSettingsChange(bool integrateIDE)
        {
            if (m_Commands.m_CommandHandler != null)
            {
                m_Commands.m_CommandHandler.OnInsightSettingsChange(integrateIDE);
            }
        }

        // Command file is in the environment variable GALNENIA_TEST_SCRIPT
        public void RunTest()
        {
            // Runs on its own thread when a test script is set. Any exception is shown as a
            // message box, or written to the pane in unit-test mode.
            try
            {
                TestApi t = new TestApi(m_DTE);
                t.Init(mCommandFile);
            }
            catch (System.Exception e)
            {
                ShowMessageBox("Error: " + e.Message);
            }
        }

        /// <summary>
        /// DTE property collections are 1-based, so the loop runs from 1 to Count. Any failure
        /// stops the listing and writes one FAILED line instead.
        /// </summary>
        public void PrintProperties(String category, String sub_category)
        {
            Logger.GetInstance().LogInfo1("Main.PrintProperties - ENTER");

            try
            {
                m_OutputWindowPane.OutputString
                    ("Print properties [" +
                    category + ":" + sub_category + "]" +
                    Environment.NewLine);
                Properties p = m_DTE.get_Properties(category, sub_category);
                for (int i = 1; i <= p.Count; i++)
                {
                    Property prop = p.Item(i);
                    m_OutputWindowPane.OutputString
                        (prop.Name + ":" + prop.Value + Environment.NewLine);
                }
            }
            catch
            {
                m_OutputWindowPane.OutputString
                    ("FAILED - Print properties [" + category + ":" + sub_category + "]" + Environment.NewLine);
            }
            Logger.GetInstance().LogInfo1("Main.PrintProperties - EXIT");
        }

        /// <summary>
        /// Each property is guarded on its own, so an unreadable value prints "&lt;undefined&gt;"
        /// and the loop goes on.
        /// </summary>
        void PrintProperties1(String title, Properties props)
        {
            Logger.GetInstance().LogInfo1("Main.PrintProperties1 - ENTER");

            m_OutputWindowPane.OutputString("Properties: " + title + Environment.NewLine);
            foreach (Property p in props)
            {
                try
                {
                    m_OutputWindowPane.OutputString
                        (p.Name + ":" + p.Value + Environment.NewLine);
                }
                catch
                {
                    m_OutputWindowPane.OutputString(p.Name + ": <undefined>" + Environment.NewLine);
                }
            }
            Logger.GetInstance().LogInfo1("Main.PrintProperties1 - EXIT");
        }

        // Output a message to the IDE.
        public void Output(String message)
        {
            Logger.GetInstance().LogInfo2("Main.Output - ENTER");
            if (m_OutputWindowPane != null)
                m_OutputWindowPane.OutputString(message + Environment.NewLine);
            Logger.GetInstance().LogInfo2("Main.Output - EXIT");
        }

        public vs_versions GetVSVersion()
        {
            return mVSVersion;
        }

        public string GetVSVersionString()
        {
            return mVSVersionString;
        }

        /// <summary>
        /// Maps DTE.Version to the enum and display name. For example "12.0" gives ecVS120 and
        /// "Visual Studio 2013". Any other string only logs an error, leaving ecVSUnknown and
        /// "Unknown" in place. Requires m_DTE.
        /// </summary>
        public void SetVSVersion()
        {
            Logger.GetInstance().LogInfo2("Main.SetVSVersion - ENTER");
            String version = m_DTE.Version;
            if (version == "8.0")
            {
                mVSVersion = vs_versions.ecVS80;
                mVSVersionString = "Visual Studio 2005";
            }
            else if (version == "9.0")
            {
                mVSVersion = vs_versions.ecVS90;
                mVSVersionString = "Visual Studio 2008";
            }
            else if (version == "10.0")
            {
                mVSVersion = vs_versions.ecVS100;
                mVSVersionString = "Visual Studio 2010";
            }
            else if (version == "11.0")
            {
                mVSVersion = vs_versions.ecVS110;
                mVSVersionString = "Visual Studio 2012";
            }
            else if (version == "12.0")
            {
                mVSVersion = vs_versions.ecVS120;
                mVSVersionString = "Visual Studio 2013";
            }
            else
            {
                Logger.GetInstance().LogError("Unsupported VS version");        
            }
            Logger.GetInstance().LogInfo2("Main.SetVSVersion - EXIT");
        }

        public void ClearOutputPane()
        {
            Logger.GetInstance().LogInfo2("Main.ClearOutputPane - ENTER");
            // Requires the pane created in OnConnection.
            m_OutputWindowPane.Clear();
            Logger.GetInstance().LogInfo2("Main.ClearOutputPane - EXIT");
        }

        // Get the insight window if it exists.
        public Process GetInsightWindow(int pid)
        {
            Logger.GetInstance().LogInfo2("Main.GetInsightWindow - ENTER");
            // A pid of 0 means no window, and returns null without a lookup.
            if (pid == 0) return null;

            try
            {
                // GetProcessById throws when no process has that id. The empty catch turns that
                // into a null result.
                Process p = Process.GetProcessById(pid);

                if (p != null) return p;
            }
            catch
            {
            }

            // if in this spot the insight window has closed
            Logger.GetInstance().LogInfo2("Main.GetInsightWindow - EXIT");
            return null;
        }

        // Bring the insight window to the top.
        public bool ShowWindow(int pid)
        {
            Logger.GetInstance().LogInfo2("Main.ShowWindow - ENTER");
            Process p = GetInsightWindow(pid);
            if (p != null)
            {
                IntPtr handle = p.MainWindowHandle;
                NativeMethods.ShowWindow(handle, 1);
                NativeMethods.BringWindowToTop(handle);
                return true;
            }
            Logger.GetInstance().LogInfo2("Main.ShowWindow - EXIT");
            return false;
        }

        /// <summary>
        /// Takes the resource manager from template. A null manager returns false, which
        /// OnConnection treats as fatal.
        /// </summary>
        public bool SetupTranslation()
        {
            Logger.GetInstance().LogInfo1("Main.SetupTranslation - ENTER");
            m_ResourceMgr = template.ResourceManager;
            if (m_ResourceMgr == null) return false;
            Logger.GetInstance().LogInfo1("Main.SetupTranslation - EXIT");
            return true;
        }

        /// <summary>
        /// Requires SetupTranslation to have set the manager.
        /// </summary>
        public bool HaveTranslation(string key)
        {
            return m_ResourceMgr.GetString(key) != null;
        }

        /// <summary>
        /// Never returns null for a non-null key. Without a manager, with a missing entry, or after
        /// an exception, the key itself comes back. For example GetString("Warning005") returns
        /// "Warning005" when no such entry exists, after writing a warning and showing a box.
        /// </summary>
        public string GetString(String key)
        {
            Logger.GetInstance().LogInfo2("Main.GetString " + key);
            if ( m_ResourceMgr == null)
            {
                return key;
            }

            // GetString will return NULL if there is no translation
            String s = key;
            try
            {
                s = m_ResourceMgr.GetString(key);
                if (s == null)
                {
                    m_OutputWindowPane.OutputString("Warning: No translation for string " + key + 
                        Environment.NewLine);
                    ShowMessageBox("Warning: No translation for string " + key);
                    return key;
                }
            }
            catch (System.Exception e)
            {
                ShowMessageBox("GetString: Error: " + e.Message);
                return key;
            }
            return s;
        }

        public Font GetFont()
        {
            return m_Font;
        }

        /// <summary>
        /// In unit-test mode nothing is shown. The untranslated message is logged and No is
        /// returned, so automated runs never block on a dialog.
        /// </summary>
        public DialogResult ShowQueryBox(
            String  message, 
            bool translate, 
            MessageBoxButtons buttons)
        {
            String s = "";
            if (translate)
            {
                s = GetString(message);      
            }
            else
            {
                s = message;
            }
            if (mUnitTesting)
            {
                Logger.GetInstance().LogInfo1("Warning: Query '" + message + "' not handled.");
                return DialogResult.No;
            }
            else
            {
                return MessageBox.Show(s, m_MessageBoxTitle, buttons);
            }
        }

        public DialogResult ShowQueryBoxWithPrompt(
            String message,
            bool translate,
            String listbox,
            String tooltip, ref bool dont_show_again)
        {
            // Both message and tooltip go through GetString here, whatever translate holds.
            QueryWithPrompt prompt = new QueryWithPrompt(m_MessageBoxTitle, GetString(message), listbox, GetString(tooltip));
            DialogResult result = prompt.ShowDialog();
            // Written back only after the dialog closes.
            dont_show_again = prompt.GetDontShowAgain();
            return result;
        }

        public bool IsBoundToF5(String command)
        {
            try
            {
                Command cmd = m_DTE.Commands.Item(command);
                // Bindings comes back as an object array, and IndexOf needs an exact "Global::F5"
                // entry. A missing command or any other exception yields false.
                int pos = Array.IndexOf(cmd.Bindings as object[], mF5Key);
                if (pos >= 0) return true;

            }
            catch (System.Exception)
            {
            }
            return false;
        }

        public void AssignF5(String command)
        {
            // Assigning the single string makes F5 the command's binding. The -1 selects the
            // command by name alone.
            m_MainInstance.m_DTE.Commands.Item(command, -1).Bindings = mF5Key; 
        }

        /// <summary>
        /// Requires LoadSettings to have set the solution settings. Binds F5 only when it is not
        /// already bound, and any behavior value other than the two handled leaves bindings
        /// untouched.
        /// </summary>
        public void SetF5Behavior()
        {
            // Set bindings for F5
            int behavior = GetSolutionSettings().F5Behavior;
            if (behavior == (int) f5_behavior_type.f5_use_debug_project)
            {
                if (!IsBoundToF5(m_MainInstance.mStartDebuggingCommand))
                {
                    m_DTE.Commands.Item(m_MainInstance.mStartDebuggingCommand, -1).Bindings = mF5Key;
                }
            }
            else if (behavior == (int)f5_behavior_type.f5_use_start_debug)
            {
                if (!IsBoundToF5(m_MainInstance.mStartDebugCommand))
                {
                    m_DTE.Commands.Item(m_MainInstance.mStartDebugCommand, -1).Bindings = mF5Key;
                }
            }
        }

        public void ShowMessageBox(
            String message)
        {
            ShowMessageBox(message, false);
        }

        /// <summary>
        /// With translate set, the text goes through GetString. In unit-test mode the untranslated
        /// message is written to the pane instead of being shown.
        /// </summary>
        public void ShowMessageBox(
            String message,
            bool translate)
        {
            String s = "";
            if (translate)
            {
                s = GetString(message);
            }
            else
            {
                s = message;
            }
            if (mUnitTesting)
            {
                m_MainInstance.Output("Warning: " + message);
                return;
            }
            MessageBox.Show(s, m_MessageBoxTitle);
        }

        public string GetMessageBoxTitle()
        {
            return m_MessageBoxTitle;
        }

        public String GetRegistryRoot()
        {
            return m_RegRoot;
        }

        /// <summary>
        /// Requires both CreateEvents and a startup OnConnection, since m_Events and m_Commands are
        /// used without checks.
        /// </summary>
        public void UpdateMenuItems()
        {
            Logger.GetInstance().LogInfo2("Main.UpdateMenuItems - ENTER");
            m_Events.OnChange();
            m_Commands.EnableControls();
            Logger.GetInstance().LogInfo2("Main.UpdateMenuItems - EXIT");
        }

        public string GetObteTecName()
        {
            return m_ObteTec;
        }

        public void ActivateOutputWindow()
        {
            Logger.GetInstance().LogInfo2("Main.ActivateOutputWindow - ENTER");
            // Clears the pane before making the output window visible and activating the pane.
            m_OutputWindowPane.Clear();
            m_DTE.Windows.Item(EnvDTE.Constants.vsWindowKindOutput).Visible = true;
            m_OutputWindowPane.Activate();
            Logger.GetInstance().LogInfo2("Main.ActivateOutputWindow - EXIT");
        }

        public DTE GetDTE()
        {
            return m_DTE;
        }

        /// <summary>
        /// Returns the path written. It returns "" when there are no settings, the solution has no
        /// file name, or the file cannot be opened. An existing file is overwritten.
        /// </summary>
        public string SaveSettings()
        {
            if (GetSolutionSettings() == null || m_SettingsFileName.Length == 0)
            {
                return "";
            }

            TextWriter w = null;
            try
            {
                w = new StreamWriter(m_SettingsFileName);
            }
            catch (System.Exception e)
            {
                ShowMessageBox(String.Format(GetString("Warning005"), m_SettingsFileName, e.Message),false);
                return "";
            }
            XmlSerializer serializer = new XmlSerializer(typeof(SolutionSettings));
            serializer.Serialize(w, GetSolutionSettings());
            w.Close();

            return m_SettingsFileName;
        }

        /// <summary>
        /// Appends ".ecd" to the full solution path, for example "C:\Work\App.sln" becomes
        /// "C:\Work\App.sln.ecd". An unsaved solution has an empty FullName, which gives "".
        /// </summary>
        public void SetSolutionSettingsFileName()
        {
            Logger.GetInstance().LogInfo1("Main.SetSolutionSettingsFileName - ENTER");
            if (m_DTE.Solution.FullName.Length > 0)
            {
                m_SettingsFileName = m_DTE.Solution.FullName + ".ecd";
            }
            else
            {
                m_SettingsFileName = "";
            }
            Logger.GetInstance().LogInfo1("Main.SetSolutionSettingsFileName - EXIT");
        }
        
        /// <summary>
        /// Clears the pane, recomputes the file name, then loads the XML or falls back to defaults.
        /// Any exception is written to the pane and stops the load, so settings set before the
        /// failure stay in place.
        /// </summary>
        public void LoadSettings()
        {
            Logger.GetInstance().LogInfo1("Main.LoadSettings - START");
            try
            {
                ClearOutputPane();

                SetSolutionSettingsFileName();

                if (m_SettingsFileName.Length == 0)
                {
                    SetSolutionSettings(new SolutionSettings());
                    return;
                }

                if (File.Exists(m_SettingsFileName))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(SolutionSettings));
                    using (TextReader r = new StreamReader(m_SettingsFileName))
                    {
                        SolutionSettings settings = (SolutionSettings)serializer.Deserialize(r);
                        SetSolutionSettings(settings);
                    }
                }
                else
                {
                    SetSolutionSettings(new SolutionSettings());
                }
 
                // Line breaks read back from XML are single "\n" characters, and these two fields
                // are turned back into "\r\n". For example "a\nb" becomes "a\r\nb".
                GetSolutionSettings().EMakeOptions = GetSolutionSettings().EMakeOptions.Replace("\n", "\r\n");
                GetSolutionSettings().EnvironmentalVariables = GetSolutionSettings().EnvironmentalVariables.Replace("\n", "\r\n");
            }
            catch (Exception e)
            {
                Output("Error [LoadSettings]:" + e.Message);
                return;
            }
            Logger.GetInstance().LogInfo1("Main.LoadSettings - EXIT");
        }

        /// <summary>
        /// Replaces a trailing ".sln" with ".xml", for example "C:\Work\App.sln" becomes
        /// "C:\Work\App.xml". The check is case-sensitive, so "App.SLN" or an unsaved solution
        /// returns "".
        /// </summary>
        public string GetLegacySolutionSettingsFileName()
        {
            Logger.GetInstance().LogInfo1("Main.GetLegacySolutionSettingsFileName - ENTER");
            string name = m_DTE.Solution.FullName;
            if (name.EndsWith(".sln"))
            {
                name = name.Remove(name.Length - 4);
            }
            else
            {
                return "";
            }
            name = name + ".xml";
            Logger.GetInstance().LogInfo1("Main.GetLegacySolutionSettingsFileName - EXIT");
            return name;
        }

        // Start the debugger without letting the IDE rebuild out-of-date projects first.
        public void RunDebugger()
        {
            Logger.GetInstance().LogInfo1("RunDebugger - START");
            // The IDE option is switched to never-build only for this call. The finally block
            // restores the previous value even when starting the debugger throws.
            Property onRun = m_DTE.get_Properties("Environment", "ProjectsAndSolution").Item("OnRunWhenOutOfDate");
            CommandHandler.on_run_actions previous = (CommandHandler.on_run_actions)onRun.Value;
            onRun.Value = CommandHandler.on_run_actions.ON_RUN_NEVER_BUILD;
            try
            {
                m_DTE.ExecuteCommand(m_MainInstance.mStartDebugCommand, "");
            }
            finally
            {
                onRun.Value = previous;
            }
            Logger.GetInstance().LogInfo1("RunDebugger - END");
        }
    }
}
