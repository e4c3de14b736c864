using System;
using EnvDTE;
using EnvDTE80;
using System.Windows.Forms;
namespace GalneNia
{
    /// <summary>
    /// Allows the add-in to be exercised under the automatic control of a script
    /// A script can be passed to the add-in via the -testcommand argument on the command line when Visual Studio is launched
    /// See ProcessCommand for the list of supported commands. For simplicity the form is:
    /// <command> <args>
    /// Replacing newlines in an arg with the characters \n
    //</summary>
    public class TestApi
    {
        string mCommandFile;
        EnvDTE.Solution mSolution;
        EnvDTE.DTE m_DTE;
        SolutionSettings m_Settings = null;
        /// <summary>
        /// Quitting is the default, so a script closes the IDE when it finishes unless it contains
        /// DontQuit.
        /// </summary>
        bool m_Quit = true;
        public TestApi(EnvDTE.DTE dte)
        {
            Logger.GetInstance().LogInfo1("TestApi");
            m_DTE = dte;

         }
        public bool Init(string command_file)
        {
            Logger.GetInstance().LogInfo1("TestApi::INIT");
            System.IO.StreamReader r = null;
            try
            {
                mCommandFile = command_file;
                Logger.GetInstance().LogInfo1("IDE Add-in test debug log. command file=" + mCommandFile);

                r = new System.IO.StreamReader(mCommandFile);
                if (r == null)
                {
                    Logger.GetInstance().LogInfo1("Failed to opened command file " + mCommandFile);
                    return false;
                }
                Logger.GetInstance().LogInfo1("Opened command file " + mCommandFile);
                string line = null;

                // read commands. Commands always start at the beginning of the line
                // comments are lines beginning with #
                do
                {
                    // Reading stops when ReadLine returns null at the end of the file. Empty lines
                    // and lines whose first non-blank character is # are skipped.
                    line = r.ReadLine();
                    if (line != null && line.Length > 0 && line.Trim()[0] != '#')
                    {
                        // command always begin at the beginning of a line
                        string cmd = line.Trim();
                        // The command name is split off at the first space and the rest of the
                        // line is passed as args. For "Set Root = C:\a b", the command is "Set"
                        // and the args are "Root = C:\a b".
                        int i = cmd.IndexOf(' ');
                        if (i < 0)
                        {
                            // command with no args
                            ProcessCommand(cmd, "");
                        }
                        else
                        {
                            // command
                            ProcessCommand(cmd.Substring(0, i), cmd.Substring(i + 1));
                        }
                    }
                } while (line != null);

                r.Close();
                // The settings are pushed to Main only once, after the whole script has run. They
                // are the object fetched by the most recent Set command, or null if the script had
                // no Set command.
                Main.m_MainInstance.SetSolutionSettings(m_Settings);

            }
            catch (System.Exception ex)
            {
                Logger.GetInstance().LogInfo1("Error: [TestApi]" + ex.Message);
                if (r != null) r.Close();
            }
            // if Quit wasn't passed to the last command try and close the IDE
            if (m_Quit)
            {
                // This runs even after the catch above has ended the script early. A DontQuit line
                // anywhere in the script, before or after the commands it affects, keeps the IDE
                // open.
                Logger.GetInstance().LogInfo1("Closing Visual Studio");
                m_DTE.Quit();
            }
            Logger.GetInstance().LogInfo1("TestApi::INIT DONE");

            return true;
        }

        // wait up to 10 seconds for solution to open
        // this really for UnitTestMode to allow the event to respond
        bool WaitForOpen()
        {
            int sleeps = 0;
            Logger.GetInstance().LogInfo1("TestApi::WaitForOpen");
            // One second is slept before each recheck, and false is returned once sleeps reaches
            // 11, so the longest wait is about 11 seconds.
            while (!Main.m_MainInstance.IsOpen())
            {
                // wait for project to load (loads async)
                Logger.GetInstance().LogInfo1("TestApi::WaitForOpen - Waiting for solution open..." + sleeps);
                System.Threading.Thread.Sleep(1000);
                if (++sleeps > 10)
                {
                    Logger.GetInstance().LogInfo1("TestApi::WaitForOpen - Failed after 10 seconds");
                    return false;
                }
            }
            Logger.GetInstance().LogInfo1("TestApi::WaitForOpen - SUCCESS");
            return true;
        }

        /// <summary>
        /// Open a solution in Visual Studio
        /// </summary>
        /// <param name="filename">QMAke or Visual C++ .SLN file</param>
        /// <value>true if solution was successfully opened</value>
        public bool OpenSolution(string filename)
        {
            Logger.GetInstance().LogInfo1("TestApi::OpenSolution filename='" + filename + "'");

            // The solution object is kept here, and CloseSolution relies on this field. Closing is
            // skipped if no OpenSolution command came first.
            mSolution = m_DTE.Solution;

            mSolution.Open(filename);

            if (!WaitForOpen())
            {
                Logger.GetInstance().LogInfo1("Error: OpenSolution failed");
            }
            Logger.GetInstance().LogInfo1("TestApi::OpenSolution DONE");
            // True is returned even when the wait for the open has failed. Only the log records
            // that failure.
            return true;
        }
        /// <summary>
        /// Close a solution in Visual Studio
        /// </summary>
        /// <value>true if solution was successfully closed</value>

        public bool CloseSolution()
        {
            Logger.GetInstance().LogInfo1("TestApi::CloseSolution");
            if (mSolution != null)
            {
                mSolution.Close(false);
            }
            else
            {
                Logger.GetInstance().LogInfo1("Error: CloseSolution: solution not open");
            }
            Logger.GetInstance().LogInfo1("TestApi::CloseSolution DONE");
            return true;
        }
        /// <summary>
        /// Build the currently open solution using the Visual Studio build system
        /// </summary>
        /// <value>true if solution was successfully built</value>

        public bool BuildSolution()
        {
            Logger.GetInstance().LogInfo1("TestApi::BuildSolution");
            if (!WaitForOpen() || mSolution == null) 
                {
                    Logger.GetInstance().LogInfo1("Error: BuildSolution: Solution not open");
                    return false;
                }
            mSolution.SolutionBuild.Build(true);
            Logger.GetInstance().LogInfo1("TestApi::BuildSolution DONE");
            return true;
        }
        /// <summary>
        /// Rebuild the currently open solution using the Visual Studio build system
        /// </summary>
        /// <value>true if solution was successfully built</value>

        public bool RebuildSolution()
        {
            Logger.GetInstance().LogInfo1("TestApi::RebuildSolution");
            if (!WaitForOpen()) 
                {
                    Logger.GetInstance().LogInfo1("Error: RebuildSolution: Solution not open");
                }
            // A rebuild is done as a clean followed by a build. Each of those waits for the
            // solution to be open again.
            CleanSolution();
            BuildSolution();
            Logger.GetInstance().LogInfo1("TestApi::RebuildSolution DONE");
            return true;
        }
        /// <summary>
        /// Clean the currently open solution using the Visual Studio build system
        /// </summary>
        /// <value>true if solution was successfully cleaned</value>

        public bool CleanSolution()
        {
            Logger.GetInstance().LogInfo1("TestApi::CleanSolution");
            if (!WaitForOpen() || mSolution == null) 
                {
                    Logger.GetInstance().LogInfo1("Error: CleanSolution: Solution not open");
                    return false;
                }
            mSolution.SolutionBuild.Clean(true);
            Logger.GetInstance().LogInfo1("TestApi::CleanSolution DONE");
            return true;
        }

        /// <summary>
        /// Wait for end of build.
        /// </summary>
        public void WaitForEndOfBuild()
        {
            Logger.GetInstance().LogInfo1("TestApi::WaitForEndOfBuild");
            // The launcher is fetched once before the loop. If it is null, the loop sleeps exactly
            // once and then returns.
            Launcher launcher = Main.m_MainInstance.GetCommands().GetLauncher();
            int sleeps = 0;
            // This is a do-while, so there is always at least one second of delay before the idle
            // check. That gives the launched command time to start.
            do
            {
                System.Threading.Thread.Sleep(1000);
                Logger.GetInstance().LogInfo1("WaitForEndOfBuild.." + sleeps++);
            } while (launcher != null && !launcher.IsIdle());
            Logger.GetInstance().LogInfo1("TestApi::WaitForEndOfBuild DONE");
        }
        /// <summary>
        /// Build the currently open solution using the ElectricAccelerator build system
        /// </summary>
        /// <value>true if solution was successfully built</value>

        public bool BuildSolutionEA()
        {
            Logger.GetInstance().LogInfo1("TestApi::BuildSolutionEA");
           if (!WaitForOpen()) 
                {
                    Logger.GetInstance().LogInfo1("Error: BuildSolutionEA: Solution not open");
                }
            // Unlike the Visual Studio build, the accelerated build is started through a named IDE
            // command, and the wait for it happens separately in WaitForEndOfBuild.
            if (!ExecuteCommand("GalneNia.Connect.ECBuild", ""))
            {
                return false;
            }
            WaitForEndOfBuild();
             Logger.GetInstance().LogInfo1("TestApi::BuildSolutionEA DONE");
            return true;
        }
        public bool ExecuteCommand(string command, string args)
        {
            Logger.GetInstance().LogInfo1("TestApi::ExecuteCommand");

            // There are at most three attempts. An attempt counts as launched only when unit
            // testing is on or a launcher exists after the call, so an exception and a missing
            // launcher both lead to another try.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    Logger.GetInstance().LogInfo1("Execute command '" + command + "' attempt " + i);

                    m_DTE.ExecuteCommand(command, args);
                    // In unit-test mode, the command counts as launched without checking for a
                    // launcher.
                    if (Main.m_MainInstance.getUnitTesting() || Main.m_MainInstance.GetCommands().GetLauncher() != null)
                    {
                        // sometimes this call doesn't work the first time
                        // i'm not sure if it actually executes the command, so i retry
                        Logger.GetInstance().LogInfo1("Command has been launched");
                        return true;
                    }
                    Logger.GetInstance().LogInfo1("Warning: Execute command '" + command + "' failed on attempt " + i);
                }
                catch (Exception ex)
                {
                    // log and retry
                    Logger.GetInstance().LogError("Warning: Execute command '" + command + "' failed on attempt " + i + ":" + ex.Message);
                }
            }
            Logger.GetInstance().LogError("Error: Execute command '" + command + "' failed");
            Logger.GetInstance().LogError("TestApi::ExecuteCommand - DONE");

            return false;
        }
        /// <summary>
        /// Rebuild the currently open solution using the ElectricAccelerator build system
        /// </summary>
        /// <value>true if solution was successfully built</value>

        public bool RebuildSolutionEA()
        {
            Logger.GetInstance().LogInfo1("TestApi::RebuildSolutionEA");
            if (!WaitForOpen()) 
                {
                    Logger.GetInstance().LogInfo1("Error: RebuildSolutionEA: Solution not open");
                }
            if (!ExecuteCommand("GalneNia.Connect.ECRebuild", ""))
            {
                return false;
            }
            WaitForEndOfBuild();
            
             Logger.GetInstance().LogInfo1("TestApi::RebuildSolutionEA DONE");
           return true;
        }
        /// <summary>
        /// Clean the currently open solution using the ElectricAccelerator build system
        /// </summary>
        /// <value>true if solution was successfully Cleaned</value>

        public bool CleanSolutionEA()
        {
            Logger.GetInstance().LogInfo1("TestApi::CleanSolutionEA");
           if (!WaitForOpen()) 
                {
                    Logger.GetInstance().LogInfo1("Error: CleanSolutionEA: Solution not open");
                }
            if (!ExecuteCommand("GalneNia.Connect.ECClean", ""))
            {
                return false;
            }
            WaitForEndOfBuild();

            Logger.GetInstance().LogInfo1("TestApi::CleanSolutionEA DONE");
            return true;
        }

        /// <summary>
        /// Process a command from the script file
        /// </summary>
        /// <param name="command">command name</param>
        /// <param name="args">command arguments</param>
        /// <value>true if command was processed</value>

        public bool ProcessCommand(string command, string args)
        {
            Logger.GetInstance().LogInfo1("TestApi::ProcessCommand=" + command + " args='" + args + "'");
            // Command names are matched case-sensitively, so "opensolution" would not match.
            if (string.Compare(command, "DontQuit") == 0)
                // this won't quit the IDE. allowing you to examine the test logfile 
                m_Quit = false;

            else if (string.Compare(command, "OpenSolution") == 0)
            {
                // open solution
                if (args.Length == 0)
                {
                    Logger.GetInstance().LogInfo1("Error: Insuffient arguments for " + command);
                    return false;
                }
                // Surrounding double quotes are stripped so that a path containing spaces can be
                // quoted in the script.
                return OpenSolution(args.Trim('"'));
            }
            else if (string.Compare(command, "CloseSolution") == 0)
            {
                // close solution
                return CloseSolution();
            }
            else if (string.Compare(command, "BuildSolution") == 0)
            {
                // build solution
                return BuildSolution();
            }
            else if (string.Compare(command, "RebuildSolution") == 0)
            {
                // rebuild solution
                return RebuildSolution();
            }
            else if (string.Compare(command, "CleanSolution") == 0)
            {
                // clean solution
                return CleanSolution();
            }
            else if (string.Compare(command, "BuildSolutionEA") == 0)
            {
                // build solution
                return BuildSolutionEA();
            }
            else if (string.Compare(command, "RebuildSolutionEA") == 0)
            {
                // rebuild solution
                return RebuildSolutionEA();
            }
            else if (string.Compare(command, "CleanSolutionEA") == 0)
            {
                // clean solution
                return CleanSolutionEA();
            }
            else if (string.Compare(command, "Set") == 0)
            {
                // set a setting
                if (args.Length == 0)
                {
                    Logger.GetInstance().LogError("Error: Insuffient arguments for " + command);
                    return false;
                }
                int index = args.IndexOf('=');
                if (index < 0)
                {
                    Logger.GetInstance().LogError("Error: SetVariable must be of format variable=value (you passed " + args + ")" +
                                                  "index=" + index);
                    return false;
                }
                // The split is at the first '=', so the value may itself contain '='. For example,
                // "EMakeOptions=--a=b" gives the variable "EMakeOptions" and the value "--a=b".
                // Both sides are trimmed.
                return SetVariable(args.Substring(0, index).Trim(), args.Substring(index + 1).Trim());
            }
            else if (string.Compare(command, "SaveOutputPane") == 0)
            {
                // save the output pane to a file
                if (args.Length == 0)
                {
                    Logger.GetInstance().LogError("Error: Insuffient arguments for " + command);
                    return false;
                }
                // The result of SaveOutputPane is not passed on. ProcessCommand still returns true
                // when the save fails.
                SaveOutputPane(args.Trim('"'));
            }
            else if (string.Compare(command, "Sleep") == 0)
            {
                // sleep <milleseconds>. delay time so async events can fire and window
                // events can be processed
                if (args.Length == 0)
                {
                    Logger.GetInstance().LogError("Error: Insuffient arguments for " + command);
                    return false;
                }
                // Sleep returns nothing, so a bad delay value still leaves ProcessCommand
                // returning true.
                Sleep(args.Trim());

            }
            else
            {
                // An unrecognised command is only logged. The method falls through and returns
                // true, and the script goes on.
                Logger.GetInstance().LogInfo1("Error: Command '" + command + "' not recognized");
            }
            Logger.GetInstance().LogInfo1("TestApi::ProcessCommand DONE");

            return true;
        }
        /// <summary>
        /// sleep allows async events to fire thats otherwise are blocked. useful for window
        /// events
        /// </summary>
        /// <param name="milliseconds_string">number of milliseconds to sleep</param>
        void Sleep(string milliseconds_string)
        {
            int sleep = 0;
            try
            {
                // Text that is not a number gives no delay and no log entry. A negative number
                // other than -1 makes Thread.Sleep throw, and that is handled by the catch in
                // Init.
                sleep = System.Convert.ToInt32(milliseconds_string);
            }
            catch
            {
                // we silently ignore processing bad sleep times
                return;
            }
            System.Threading.Thread.Sleep(sleep);
        }
        bool SaveOutputPane(string filename)
        {
            EnvDTE.OutputWindowPane output_window_pane = Main.m_MainInstance.GetOutputWindowPane();
            if (output_window_pane == null)
            {
                Logger.GetInstance().LogError("TestApi::SaveOutputPane: Unable to get output pane");
                return false;
            }
            // make sure everything in the output buffer pane has been written
            System.Windows.Forms.Application.DoEvents();

            System.IO.TextWriter sw;
		    try
		    {
			    // The file is created, or overwritten if it already exists.
			    sw = new System.IO.StreamWriter(filename);
		    }
		    catch(Exception ex)
		    {
			    Logger.GetInstance().LogError("TestApi::SaveOutputPane: Unable to get open " + filename + ":" + ex.Message);	
			    return false;
		    }
            try
            {
                // select everything and get the text
                EnvDTE.TextSelection sel = output_window_pane.TextDocument.Selection;
                // SelectAll changes the visible selection in the output pane, which is a side
                // effect of reading its text.
                sel.SelectAll();
                sw.Write(sel.Text);
            }
            finally
            {
                // An exception from the selection or the write still passes out of this method,
                // with the file closed.
                sw.Close();
            }
            return true;
        }
        /// <summary>
        /// Set a setting to a value. This settings are the project settings that are
        /// accessed via the GUI settings dialog. The settings will be used for the current
        /// solution and will be appied when the solution is built. Internally this will
        /// call Main.SetSolutionSettings for the current solution
        /// If no settings are availablee because the current solution isn't associated
        /// with a qmake file then this call will fail
        /// <param name="variable">name of setting. This should be the same name asj
        /// the setting in the GUI</param>
        /// <param="value">value of setting</param>
        /// <value>true if setting was valid and is applied to the currently open solution</value>

        bool SetVariable(string variable, string value)
        {
            Logger.GetInstance().LogInfo1("TestApi::SetVariable '" + variable + "'='" + value + "'");
            m_Settings = Main.m_MainInstance.GetSolutionSettings();
            if (m_Settings == null)
            {
                Logger.GetInstance().LogError("TestApi::SetVariable: No settings available");
                return false;
            }
            // convert \n back to CRLF

            value = value.Replace("\\n", "\r\n");
            // Convert.ToInt32 throws on text that is not a number. That exception is not caught
            // here, so it reaches the catch in Init and stops the rest of the script.
            if (string.Compare(variable, "Version") == 0) m_Settings.Version = System.Convert.ToInt32(value);
            else if (string.Compare(variable, "ElectrifyRemote") == 0) m_Settings.ElectrifyRemote = value;
            else if (string.Compare(variable, "MaxSourceFiles") == 0) m_Settings.MaxSourceFiles = value;
            else if (string.Compare(variable, "AddEmakeRootsAutomatically") == 0) m_Settings.AddEmakeRootsAutomatically = value.ToLower() == "true";
            else if (string.Compare(variable, "EnableJobcache") == 0) m_Settings.EnableJobcache = value.ToLower() == "true";
            else if (string.Compare(variable, "MonitorBuild") == 0) m_Settings.MonitorBuild = value.ToLower() == "true";
            else if (string.Compare(variable, "Optimization") == 0) m_Settings.Optimization = System.Convert.ToInt32(value);
            else if (string.Compare(variable, "ExcludeEnv") == 0) m_Settings.ExcludeEnv = value;
            else if (string.Compare(variable, "F5Behavior") == 0) m_Settings.F5Behavior = System.Convert.ToInt32(value);
            else if (string.Compare(variable, "MaxAgents") == 0) m_Settings.MaxAgents = value;
            else if (string.Compare(variable, "RegistryRoot") == 0) m_Settings.RegistryRoot = value;
            else if (string.Compare(variable, "Monitor") == 0) m_Settings.Monitor = value;
            else if (string.Compare(variable, "IntegrateIDE") == 0) m_Settings.IntegrateIDE = value.ToLower() == "true";
            else if (string.Compare(variable, "PromptToAddEmakeRoots") == 0) m_Settings.PromptToAddEmakeRoots = value.ToLower() == "true";
            else if (string.Compare(variable, "MonitorPort") == 0) m_Settings.MonitorPort = value;
            else if (string.Compare(variable, "EnvironmentalVariables") == 0) m_Settings.EnvironmentalVariables = value;
            else if (string.Compare(variable, "EMakeOptions") == 0) m_Settings.EMakeOptions = value;
            else if (string.Compare(variable, "ClusterManager") == 0) m_Settings.ClusterManager = value;
            else if (string.Compare(variable, "Root") == 0) m_Settings.Root = value;
            else if (string.Compare(variable, "BuildLabel") == 0) m_Settings.BuildLabel = value;
            else if (string.Compare(variable, "BuildClass") == 0) m_Settings.BuildClass = value;
            else if (string.Compare(variable, "Resource") == 0) m_Settings.Resource = value;
            else if (string.Compare(variable, "VirtualizeToolchain") == 0) m_Settings.VirtualizeToolchain = value.ToLower() == "true";
            else if (string.Compare(variable, "AnnotationFile") == 0) m_Settings.AnnotationFile = value;
            else if (string.Compare(variable, "AnnotationUpload") == 0) m_Settings.AnnotationUpload = value.ToLower() == "true";
            else if (string.Compare(variable, "AnnotationDetail") == 0) 
            {
                // AnnotationDetail is parsed by its own FromString. Only a false return from it is
                // treated as an error here.
                if (!m_Settings.AnnotationDetail.FromString(value))
                {
                    Logger.GetInstance().LogError("Error parsing annotation detail '" + value + "'");
                    return false;
                }
            }
            else
            {
                Logger.GetInstance().LogError( "Unrecognized variable '" + variable + "'");
                return false;
            }
            return true;
        }
    }
}
