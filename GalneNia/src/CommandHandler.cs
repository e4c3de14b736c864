/*
 * Runs the add-in's menu commands inside the IDE's automation model: it decides which commands are
 * enabled, starts solution or project builds through a Launcher, decides what F5 does, and starts,
 * docks and reloads an external viewer process over a DDE client. SetupPaths has to run first,
 * because it fills the executable paths and the mAllowDDE flag that IsEnabled and
 * PrepareToRunElectrify check. A build starts in Exec and goes to PrepareToRunElectrify. That
 * method saves everything, then stores the verb, the project list and the debug and acceleration
 * flags in fields. It then either calls RunElectrify directly or leaves that call to a
 * BackgroundWorker's completion handler once source roots have been collected. The DTE reference
 * is static, so the static path helpers see whatever the most recently constructed handler stored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using System.ComponentModel;
using Microsoft.VisualStudio.OLE.Interop;



namespace GalneNia
{
    /// <summary>
    /// Owns the settings, help, about and progress dialogs, the root-collection worker and the
    /// viewer process, and releases each of them in Dispose.
    /// </summary>
    public sealed class CommandHandler : IDisposable
    {
        /// <summary>
        /// Exec and IsEnabled match commands against these members; emake_none matches no branch,
        /// so Exec returns false for it and IsEnabled reports it disabled.
        /// </summary>
        public enum command_type
        {
            emake_none = 0,
            emake_build = 1,
            emake_rebuild = 2,
            emake_clean = 3,
            emake_start_debugging = 4,
            emake_build_project = 5,
            emake_rebuild_project = 6,
            emake_clean_project = 7,
            emake_cancel = 8,
            emake_einsight = 9,
            emake_settings = 10,
            emake_help = 11,
            emake_about = 12,
        };

        /// <summary>
        /// Cast directly from the IDE's "OnRunWhenOutOfDate" property value, so the member order
        /// must match that property's integers; only NEVER_BUILD and PROMPT_TO_BUILD change
        /// behaviour, and every other value leads to a build before debugging.
        /// </summary>
        public enum on_run_actions
        {
            ON_RUN_UNDEFINED,
            ON_RUN_ALWAYS_BUILD,
            ON_RUN_NEVER_BUILD,
            ON_RUN_UNKNOWN,
            ON_RUN_PROMPT_TO_BUILD
        };

        /// <summary>
        /// Set to true only by SetupPaths, when the viewer's file version is at least 5.2; it gates
        /// clearing the viewer, creating the DDE client, docking and build monitoring.
        /// </summary>
        bool mAllowDDE = false;
        SettingsDialog m_SettingsDialog = null;
        AboutBox m_AboutDialog = null;
        HelpDialog m_HelpDialog = null;

        /// <summary>
        /// Process id of the viewer started with DDE allowed; stays 0 until then, and
        /// OnInsightSettingsChange treats 0 as "no window to move".
        /// </summary>
        int mInsightPID = 0;

        /// <summary>
        /// Static so that GetAnnotationFile and GetSolutionFile can be static; each constructor
        /// call overwrites it for every instance.
        /// </summary>
        static DTE m_DTE = null;

        /// <summary>
        /// True while the viewer window is hosted in the IDE tool window; it is compared against
        /// the IntegrateIDE setting so that a repeated setting change does nothing.
        /// </summary>
        bool m_Docked = false;
        System.Diagnostics.Process m_InsightProcess = null;

        /// <summary>
        /// Filled in by each PrepareToRunElectrify call: selected projects for the project
        /// commands, the startup project when debugging needs a build, and empty for solution-wide
        /// commands.
        /// </summary>
        List<Project> mProjectsToBuild = new List<Project>();

        /// <summary>
        /// Empty strings mean "not found"; SetupPaths clears a path whose file does not exist, so
        /// the Length checks elsewhere stand for the executable being present.
        /// </summary>
        string m_InsightPath = "";
        string m_EmakePath = "";
        string m_EmakeVersion = "";
        string m_InsightVersion = "";

        // local worker thread
        Progress mProgressDialog = null;

        // Used on a per build basis
        Launcher m_Launcher = null;
        /// <summary>
        /// The verb ("build", "rebuild" or "clean") is kept in a field because RunElectrify may run
        /// later from the worker's completion handler, after PrepareToRunElectrify has already
        /// returned.
        /// </summary>
        string buildCommand = "";
        /// <summary>
        /// Result of the background root collection; RunElectrify offers to rewrite the solution's
        /// Root setting only when this is true.
        /// </summary>
        private bool mSuccess = false;

        //
        private RootHandler mRootHandler = null;

        //
        private bool isAccelerated = false;

        //
        private bool run_debugger = false;
        /// <summary>
        /// Kept with buildCommand so the deferred RunElectrify call passes the same rebuild flag to
        /// the Launcher.
        /// </summary>
        bool mRebuildAll = false;

        // local worker thread
        private BackgroundWorker mWorker = null;

        /// <summary>
        /// Returns null until the first build has been prepared; after that the same Launcher is
        /// reused for every build.
        /// </summary>
        public Launcher GetLauncher()
        {
            return m_Launcher;
        }

        /// <summary>
        /// True when the process itself is 64-bit, or when it is 32-bit but running under WOW64;
        /// this makes it a test of the operating system. Callers use it to pick the 64-bit bin
        /// folder and the Wow6432Node registry view.
        /// </summary>
        public static Boolean Is64Bit()
        {
            if ((IntPtr.Size == 8) || (IntPtr.Size == 4 && Is32BitProcessOn64BitProcessor()))
                return true;
            else
                return false;
        }

        public string GetEmakeVersion()
        {
            return m_EmakeVersion;
        }

        public string GetInsightVersion()
        {
            return m_InsightVersion;
        }

        /// <summary>
        /// Only stores the DTE; the paths stay empty until SetupPaths is called, and until then the
        /// build commands are disabled.
        /// </summary>
        public CommandHandler(DTE dte)
        {
            m_DTE = dte;
        }

        /// <summary>
        /// Each owned object is disposed only if it was ever created, because all of them are
        /// created lazily.
        /// </summary>
        public void Dispose()
        {
            if (m_AboutDialog != null)
                m_AboutDialog.Dispose();

            if (m_HelpDialog != null)
                m_HelpDialog.Dispose();

            if (m_SettingsDialog != null)
                m_SettingsDialog.Dispose();

            if (mProgressDialog != null)
                mProgressDialog.Dispose();

            if (mWorker != null)
                mWorker.Dispose();

            if (m_InsightProcess != null)
                m_InsightProcess.Dispose();
        }

        public string GetEmakePath()
        {
            return m_EmakePath;
        }


        /// <summary>
        /// Collects the distinct buildable projects in the current selection, comparing them by
        /// name. A selected project node counts directly and a selected file counts through its
        /// containing project, so two files of project A give a count of 1 and the name A. The name
        /// comes out only when exactly one project is found; for zero or several projects it is set
        /// to the "MessageSelection" resource string. The return value is the count.
        /// </summary>
        public int SetSelectedProjectName(ref string projectName)
        {
            Logger.GetInstance().LogInfo2("Commands.GetSelectedProject - ENTER");

            List<string> selected_projects = new List<string>();

            // The SelectedItems collection is 1-based, so the loop runs from 1 to Count inclusive.
            for (int pos = 1; pos <= m_DTE.SelectedItems.Count; pos++)
            {
                SelectedItem selected_item = m_DTE.SelectedItems.Item(pos);

                // Is the selected item the Project Item
                if (selected_item.Project != null)
                {
                    if (!selected_projects.Contains(selected_item.Project.Name) && 
                        Main.m_MainInstance.IsBuildableProject(selected_item.Project.Kind))
                    {
                        selected_projects.Add(selected_item.Project.Name);
                    }
                }

                // Or is the project item the selected item
                if (selected_item.ProjectItem != null)
                {
                    Project project = selected_item.ProjectItem.ContainingProject;
                    if (project != null)
                    {
                        if (!selected_projects.Contains(project.Name) && 
                            Main.m_MainInstance.IsBuildableProject(project.Kind))
                        {
                            selected_projects.Add(project.Name);
                        }
                    }
                }
            }

            if (selected_projects.Count == 1)
            {
                projectName = selected_projects[0];
            }
            else
            {
                projectName = Main.m_MainInstance.GetString("MessageSelection");
            }

            Logger.GetInstance().LogInfo2("Commands.GetSelectedProject - EXIT");

            return selected_projects.Count;
        }


        /// <summary>
        /// A live worker means root collection is still running, so the method reports true before
        /// asking the Launcher; that early return skips the exit log.
        /// </summary>
        public bool InProgress()
        {
            Logger.GetInstance().LogInfo2("Commands.InProgress - ENTER");

            if (mWorker != null)
                return true;

            bool in_progress = m_Launcher != null && m_Launcher.InProgress();

            Logger.GetInstance().LogInfo2("Commands.InProgress - EXIT in_progress=" + (in_progress ? "TRUE" : "FALSE"));
            return in_progress;
        }


        /// <summary>
        /// Asks Windows whether the current process runs under WOW64; the result goes through the
        /// out parameter and the call's own return value is ignored.
        /// </summary>
        private static bool Is32BitProcessOn64BitProcessor()
        {
            Boolean Wow64Process;
            NativeMethods.IsWow64Process(System.Diagnostics.Process.GetCurrentProcess().Handle, out Wow64Process);
            return Wow64Process;
        }

        // Perform various actions depending on the command given
        public bool Exec(command_type command)
        {
            // build command
            if (command == command_type.emake_start_debugging)
            {
                // In break mode F5 only continues the current session, skipping the F5-behaviour
                // logic, the prompts and the build.
                if (m_DTE.Debugger.CurrentMode == dbgDebugMode.dbgBreakMode)
                {
                    // solution has already been built. Just do Continue
                    Logger.GetInstance().LogInfo1("Exec - Continue Debugging");
                    Main.m_MainInstance.m_DTE.ExecuteCommand(Main.m_MainInstance.mStartDebugCommand, "");
                    return true;
                }
            }

            if (command == command_type.emake_start_debugging)
            {
                // The solution's F5Behavior setting is stored as an int; with f5_default this
                // whole block is skipped and F5 goes straight to the build-then-debug path.
                f5_behavior_type behavior = (f5_behavior_type)Main.m_MainInstance.GetSolutionSettings().F5Behavior;
                if (behavior != f5_behavior_type.f5_default)
                {
                    try
                    {
                        bool f5_to_debug_project = false;

                        if (behavior == f5_behavior_type.f5_prompt)
                        {
                            // When F5 is already bound to the debug command, no prompt is shown
                            // and f5_to_debug_project stays false, so execution continues to
                            // PrepareToRunElectrify.
                            if (!Main.m_MainInstance.IsBoundToF5(Main.m_MainInstance.mStartDebuggingCommand)) // Do not re-prompt if already bound
                            {
                                bool dontShowAgain = false;
                                // Yes means bind F5 to debugging the project, Cancel ends the
                                // command with nothing done, and No falls through to the build
                                // path below.
                                DialogResult result = Main.m_MainInstance.ShowQueryBoxWithPrompt("Query007", true, "", "Query007Hint", ref dontShowAgain);

                                if (result == DialogResult.Yes)
                                {
                                    f5_to_debug_project = true;
                                }
                                else if (result == DialogResult.Cancel)
                                {
                                    return true;
                                }

                                // The "don't show again" choice is saved as a fixed behaviour: Yes
                                // becomes f5_use_debug_project and No becomes f5_default; Cancel
                                // has already returned before this point.
                                if (dontShowAgain)
                                {
                                    if (f5_to_debug_project)
                                    {
                                        Main.m_MainInstance.GetSolutionSettings().F5Behavior = (int)f5_behavior_type.f5_use_debug_project;
                                    }
                                    else
                                    {
                                        Main.m_MainInstance.GetSolutionSettings().F5Behavior = (int)f5_behavior_type.f5_default;
                                    }
                                }

                                // else fall through
                            }
                        }
                        else if (behavior == f5_behavior_type.f5_use_debug_project)
                        {
                            f5_to_debug_project = true;
                        }

                        // Binding happens only when F5 is not already bound, so repeated presses
                        // do not re-assign the key.
                        if (f5_to_debug_project)
                        {
                            // Is the key already bound to Debug.Start
                            if (!Main.m_MainInstance.IsBoundToF5(Main.m_MainInstance.mStartDebuggingCommand))
                            {
                                // Nope, a fresh solution, it needs to be bound
                                Main.m_MainInstance.AssignF5(Main.m_MainInstance.mStartDebuggingCommand);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while prompting or binding is shown and the command reports
                        // itself handled, so no build starts after an error.
                        MessageBox.Show("Error: " + e.Message);
                        return true;
                    }
                }
            }

            // Solution build, rebuild and clean pass true for rebuild_all; start-debugging passes
            // false, and PrepareToRunElectrify later narrows it to a build of the startup project.
            if (command == command_type.emake_build ||
                command == command_type.emake_rebuild ||
                command == command_type.emake_clean ||
                command == command_type.emake_start_debugging)
            {
                return PrepareToRunElectrify(command,
                                     command == command_type.emake_build ||
                                     command == command_type.emake_rebuild ||
                                     command == command_type.emake_clean);
            }


            // Project-scoped commands go through the same preparation; PrepareToRunElectrify takes
            // their project list from the current selection.
            if (command == command_type.emake_build_project ||
                command == command_type.emake_rebuild_project ||
                command == command_type.emake_clean_project)
            {
                return PrepareToRunElectrify(command,
                                     command == command_type.emake_build ||
                                     command == command_type.emake_rebuild ||
                                     command == command_type.emake_clean);
            }

            // cancel command
            if (command == command_type.emake_cancel)
            {
                // Cancel can stop both stages: root collection, by stopping the worker through the
                // progress dialog, and a running build, by killing the Launcher's process.
                if (mWorker != null)
                {
                    StopWork();
                }

                if (m_Launcher != null)
                {
                    m_Launcher.KillProcess( false);
                }
                return true;
            }

            // einsight command
            if (command == command_type.emake_einsight)
            {
                // A running viewer is brought up (and docked) and reloaded by the launch itself.
                LaunchAcceleratorInsight(Main.m_MainInstance.GetSolutionSettings().IntegrateIDE, true);
                return true;
            }
            else if (command == command_type.emake_settings)
            {
                // Dialogs are created on first use, reused on later calls and released in Dispose.
                if (m_SettingsDialog == null)
                    m_SettingsDialog = new SettingsDialog();

                m_SettingsDialog.ShowDialog();

                // After the dialog closes, the current IntegrateIDE value is pushed out, so a
                // docking change made in settings takes effect at once.
                Main.m_MainInstance.OnInsightSettingsChange(Main.m_MainInstance.GetSolutionSettings().IntegrateIDE);
                return true;
            }
            else if (command == command_type.emake_help)
            {
                if (m_HelpDialog == null)
                    m_HelpDialog = new HelpDialog();

                m_HelpDialog.ShowDialog();
                return true;
            }
            else if (command == command_type.emake_about)
            {
                if (m_AboutDialog == null)
                    m_AboutDialog = new AboutBox();

                m_AboutDialog.ShowDialog();
                return true;
            }

            // Commands not handled above return false.
            return false;
        }

        /// <summary>
        /// Saves a dirty project and then recurses into every project item that has a SubProject,
        /// which is how projects nested in solution folders get saved. The recursion runs whether
        /// or not the parent itself needed saving.
        /// </summary>
        public void SaveProject(Project project)
        {
            if (!project.Saved)
            {
                string extn = System.IO.Path.GetExtension(project.FullName);

                // Projects of this one Kind GUID, and files with the .vddproj extension, are never
                // saved here, although their nested projects still are.
                if (project.Kind != "{54435603-DBB4-11D2-8724-00A0C9A8B90C}" && extn != ".vddproj")
                {
                    project.Save("");
                }
            }

            // If this is a solution folder project, we'll need to step in
            // to the project items and save them as well
            if (project.ProjectItems != null)
            {
                foreach (ProjectItem item in project.ProjectItems)
                {
                    if (item.SubProject != null)
                        SaveProject(item.SubProject);
                }
            }
        }


        /// <summary>
        /// Takes the first name in the solution's StartupProjects and searches each top-level
        /// project for it with Main.FindProject. It returns the first match, or null when there is
        /// no startup project or no match. Exceptions, such as an empty startup array, are written
        /// to the output window and also give null.
        /// </summary>
        private Project GetActiveProject()
        {
            Array array = null;

            try
            {
                array = (System.Array)m_DTE.Solution.SolutionBuild.StartupProjects;
                if (array != null)
                {
                    string startup_project_name = (string)array.GetValue(0);

                    Project project = null;
                    foreach (EnvDTE.Project a_project in m_DTE.Solution.Projects)
                    {
                        project = Main.m_MainInstance.FindProject(a_project, startup_project_name);
                        if (project != null)
                        {
                            return project;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Main.m_MainInstance.Output("Error [GetActiveProject]:" + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns true when StartUpToDateCheck returns 0. Any failure shows a message box; if no
        /// config was obtained the second call throws, is caught, and the project is reported out
        /// of date.
        /// </summary>
        public bool IsBuildUpToDate(Project project)
        {
            IVsBuildableProjectCfg projectConfig = null;

            try
            {
                // The DTE object is wrapped as an OLE service provider so that the shell's
                // solution and build-manager services can be queried.
                Microsoft.VisualStudio.Shell.ServiceProvider sp = new Microsoft.VisualStudio.Shell.ServiceProvider(Main.m_MainInstance.GetDTE() as Microsoft.VisualStudio.OLE.Interop.IServiceProvider);

                IVsSolutionBuildManager solutionBuildManager = (IVsSolutionBuildManager)sp.GetService(typeof(SVsSolutionBuildManager));

                IVsHierarchy projectHier;
                IVsSolution soln = sp.GetService(typeof(SVsSolution)) as IVsSolution;
                soln.GetProjectOfUniqueName(project.UniqueName, out projectHier);

                // FindActiveProjectCfg fills a one-element array with the active configuration of
                // the project's hierarchy; the buildable configuration is then taken from element
                // 0.
                IVsProjectCfg[] projectConfigs = new IVsProjectCfg[1];
                solutionBuildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, projectHier as IVsUIHierarchy, projectConfigs);

                projectConfigs[0].get_BuildableProjectCfg(out projectConfig);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }

            // Call the StartupToDate interface.  It requires a IVsOutputWindowPane
            // object, but, since we don't have one of these, just pass null.  We want
            // an up-to-date, build from the command line
            // and we don't want to buffer the build windows messages, so pass, 0.
            int status = 1;
            try
            {
                status = projectConfig.StartUpToDateCheck(null, 0);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }

            return (status == 0);
        }

        #region Work
        /// <summary>
        /// Runs on the worker thread. The result is stored in mSuccess instead of the event args,
        /// and RunElectrify reads it after the completion handler runs. The worker and progress
        /// dialog are passed in so the root handler can report progress and see cancellation.
        /// </summary>
        public void GetRoots(object sender, DoWorkEventArgs e)
        {
            mSuccess = mRootHandler.AddSolutionRoots( mWorker, mProgressDialog);
        }

        /// <summary>
        /// Returns false for every early exit and also when the build is deferred to the worker. It
        /// returns true when debugging starts without a build or the out-of-date prompt is
        /// cancelled; otherwise it returns whatever RunElectrify returns.
        /// </summary>
        public bool PrepareToRunElectrify(command_type command,
                                          bool rebuild_all)
        {
            Logger.GetInstance().LogInfo1("RunElectrify - command_type=" + command);
            bool return_code = false;

            // These per-build fields are reset first so that a deferred RunElectrify never uses
            // values left from an earlier build.
            mRebuildAll = rebuild_all;
            run_debugger = false;

            // Without a located make executable nothing can run, so the user is warned and the
            // command ends.
            if (m_EmakePath.Length == 0)
            {
                Main.m_MainInstance.ShowMessageBox("Warning002", true);
                return return_code;
            }

            //If we're not in a general breakmode, we should stop the debugging.
            if (m_DTE.Debugger.CurrentMode != dbgDebugMode.dbgDesignMode)
            {
                if (Main.m_MainInstance.ShowQueryBox("Query002", true, MessageBoxButtons.YesNo) == DialogResult.Yes)
                    m_DTE.Debugger.Stop(true);
                else
                {
                    Logger.GetInstance().LogInfo1("RunElectrify - build cancelled");
                    return return_code;
                }
            }

            // Can't build during a build
            if (m_DTE.Solution.SolutionBuild.BuildState == vsBuildState.vsBuildStateInProgress)
            {
                Main.m_MainInstance.ShowMessageBox("Warning001", true);
                return false;
            }

            //save any dirty documents
            try
            {
                // Open documents are saved only when at least one is dirty, which avoids an
                // unneeded SaveAll call.
                if (HasChanged())
                {
                    m_DTE.Documents.SaveAll();
                }

                // A solution that has never been saved has an empty FullName, and the settings and
                // annotation paths are derived from that name, so the build stops here.
                if (m_DTE.Solution.FullName.Length == 0)
                {
                    Main.m_MainInstance.ShowMessageBox("Warning002", true);
                    return return_code;
                }

                // Create a unique settings file for each solution instance
                Main.m_MainInstance.SetSolutionSettingsFileName();

                // Each project is saved through SaveProject, which also reaches projects nested
                // inside solution folders.
                foreach (Project project in m_DTE.Solution.Projects)
                {
                    SaveProject(project);
                }

                //save the solution as well.
                if (!m_DTE.Solution.Saved)
                    m_DTE.Solution.SaveAs(m_DTE.Solution.FullName);


                // Save all VC++ property pages
                m_DTE.ExecuteCommand("File.SaveAll", "");
            }
            catch (Exception e)
            {
                Main.m_MainInstance.Output("Error [RunElectrify]: " + e.Message);
                return return_code;
            }

            // GetSelectedProjects returns a new list, so a list obtained earlier from
            // GetProjectsToBuild may no longer be the one in this field.
            mProjectsToBuild.Clear();
            if (command == command_type.emake_build_project ||
                command == command_type.emake_rebuild_project ||
                command == command_type.emake_clean_project)
            {
                mProjectsToBuild = GetSelectedProjects();
            }
            else if (command == command_type.emake_start_debugging)
            {
                // Reads the IDE's "run when out of date" option to decide whether F5 needs a build
                // first.
                on_run_actions on_run_action = (on_run_actions)Main.m_MainInstance.m_DTE.get_Properties("Environment", "ProjectsAndSolution").Item("OnRunWhenOutOfDate").Value;
                Project active_project = GetActiveProject();
                bool debug_without_checking_build = false;
                // With "never build", the debugger starts at once without checking whether the
                // build is current.
                if (on_run_action == on_run_actions.ON_RUN_NEVER_BUILD)
                {
                    debug_without_checking_build = true;
                }
                else if (on_run_action == on_run_actions.ON_RUN_PROMPT_TO_BUILD)
                {
                    // With "prompt", an up-to-date startup project starts debugging directly.
                    // Otherwise the user is asked with the project name inserted into Query006:
                    // Cancel returns true with nothing run, No debugs the stale build, and Yes
                    // goes on to build.
                    if (IsBuildUpToDate(active_project))
                    {
                        Logger.GetInstance().LogInfo1("Build is up-to-date....");
                        debug_without_checking_build = true;
                    }
                    else
                    {
                        Logger.GetInstance().LogInfo1("Build is out-of-date....");
                        string message = string.Format(Main.m_MainInstance.GetString("Query006"), active_project.Name);
                        DialogResult result = Main.m_MainInstance.ShowQueryBox(message, false, MessageBoxButtons.YesNoCancel);
                        if (result == DialogResult.Cancel)
                        {
                            return true;
                        }
                        else if (result == DialogResult.No)
                        {
                            debug_without_checking_build = true;
                        }
                    }
                }
                if (debug_without_checking_build)
                {
                    // no need to run emake. run solution immediately
                    Main.m_MainInstance.RunDebugger();

                    return true;
                }
                else
                {
                    // Debugging that needs a build becomes a build of the startup project alone;
                    // run_debugger asks the Launcher to start the debugger after it.
                    command = command_type.emake_build_project;
                    run_debugger = true;
                    mProjectsToBuild.Add(active_project);
                }
            }

            // Created once and kept, so later builds and InProgress checks use the same Launcher.
            if (m_Launcher == null)
                m_Launcher = new Launcher();

            Main.m_MainInstance.ActivateOutputWindow();

            // The verb defaults to "build", which also covers start-debugging, because that
            // command was converted to emake_build_project above.
            buildCommand = "build";
            if (command == command_type.emake_rebuild || command == command_type.emake_rebuild_project)
            {
                buildCommand = "rebuild";
            }
            else if (command == command_type.emake_clean || command == command_type.emake_clean_project)
            {
                buildCommand = "clean";
            }

            // reset
            if (mAllowDDE)
                ClearInsight();

            // The old annotation file is deleted so the viewer cannot reload stale data if the new
            // build writes none; a failed delete is reported only when the viewer is in use.
            string anno = GetAnnotationFile();
            try
            {
                // Clear from older builds in case Emake doesn't produce data.
                if (File.Exists(anno))
                    File.Delete(anno);
            }
            catch
            {
                if (mAllowDDE)
                    MessageBox.Show("Warning: Unable to delete annofile " + anno + ". Ensure it is not open in Insight");
            }

            // Add Emake Roots if needed
            isAccelerated = BuildIsAccelerated();
            // Reset so RunElectrify never sees a root handler or success from a previous build
            // when acceleration is off or roots are not added automatically.
            mRootHandler = null;
            mSuccess = false;
            // Root collection runs in the background. The worker is created before the progress
            // dialog, which needs a reference to it, and it starts only after the dialog is shown.
            // Returning false here leaves the next step, RunElectrify, to
            // worker_RunWorkerCompleted.
            if (isAccelerated)
            {
                if (Main.m_MainInstance.GetSolutionSettings().AddEmakeRootsAutomatically)
                {
                    mRootHandler = new RootHandler(false, Main.m_MainInstance.GetSolutionSettings().Root);

                    int num_items = mRootHandler.GetNumberOfItems();

                    StartWork();

                    // Show progress
                    mProgressDialog = new Progress(Main.m_MainInstance.GetString("ProgressMessage"),
                                                   Main.m_MainInstance.GetString("ProgressDontShowMessage"),
                                                   Main.m_MainInstance.GetString("ProgressDontShowMessageHint"),
                                                   mWorker, num_items);
                    mProgressDialog.Show();

                    mWorker.RunWorkerAsync();

                    // The worker completion continues the build later
                    return false;
                }
            }
            else
            {
                // A build without acceleration still goes ahead; it only skips roots, the viewer
                // and monitoring.
                Main.m_MainInstance.Output("Warning: Build is running without acceleration");
            }

            // Proceed
            return RunElectrify();

        } // PrepareToRunElectrify

        /// <summary>
        /// A fresh worker is made for each build. Cancellation is enabled so the progress dialog
        /// can stop it, and only DoWork and RunWorkerCompleted are wired; worker_ProgressChanged is
        /// not attached.
        /// </summary>
        private void StartWork()
        {
            mWorker = new BackgroundWorker();
            mWorker.WorkerSupportsCancellation = true;

            mWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(GetRoots);
            mWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
        }

        /// <summary>
        /// Cancellation goes through the progress dialog's Kill, which owns the link to the running
        /// worker.
        /// </summary>
        private void StopWork()
        {
            mProgressDialog.Kill();
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        /// <summary>
        /// If the user skipped root collection, mSuccess is forced to false, so RunElectrify builds
        /// without touching the Root setting. Ticking "don't show again" turns off automatic roots
        /// for the solution. The build continues only when the handler finished or was skipped, and
        /// a cancelled collection starts nothing.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (mProgressDialog.mSkipped)
            {
                // User has choose to skip adding src roots cos it might take too long
                mSuccess = false;
            }

            if (mProgressDialog.GetDontShowAgain())
            {
                Main.m_MainInstance.GetSolutionSettings().AddEmakeRootsAutomatically = false;
            }

            mProgressDialog.Close();

            // We do not proceed if the thread isnt finished
            bool proceed = (mRootHandler.mFinished || mProgressDialog.mSkipped);

            // Both fields are cleared so that InProgress stops reporting the worker as running,
            // and so the next build creates new ones.
            mProgressDialog = null;
            mWorker = null;

            if (proceed)
            {
                RunElectrify();
            }
        }

        /// <summary>
        /// Runs the build with the state saved by PrepareToRunElectrify. The Root update needs both
        /// a successful collection and automatic roots to still be enabled. The prompt is not shown
        /// during unit testing; Cancel aborts the whole build with false, and No keeps the old
        /// roots but still builds.
        /// </summary>
        public bool RunElectrify()
        {
            if (mSuccess && Main.m_MainInstance.GetSolutionSettings().AddEmakeRootsAutomatically)
            {
                // Update project Roots
                bool proceed = true;
                if (Main.m_MainInstance.GetSolutionSettings().PromptToAddEmakeRoots && !Main.m_MainInstance.getUnitTesting())
                {
                    // Prompt for working dir changes
                    bool dontShowAgain = false;
                    // ExpandRoots(true) provides the text shown in the prompt, while
                    // ExpandRoots(false) below gives the value that is actually stored.
                    DialogResult result = Main.m_MainInstance.ShowQueryBoxWithPrompt("Query008", true, mRootHandler.ExpandRoots(true), "Query008Hint", ref dontShowAgain);
                    if (result == DialogResult.Cancel)
                        return false;

                    proceed = (result == DialogResult.Yes);

                    if (dontShowAgain)
                    {
                        Main.m_MainInstance.GetSolutionSettings().PromptToAddEmakeRoots = false;
                    }
                }

                if (proceed)
                {
                    // Build src roots for all types in Emake.conf
                    Main.m_MainInstance.GetSolutionSettings().Root = mRootHandler.ExpandRoots(false);
                }
            }

            // The viewer is started before the build so that it is already running to receive
            // monitoring data.
            if (mAllowDDE && Main.m_MainInstance.GetSolutionSettings().MonitorBuild && !Main.m_MainInstance.getUnitTesting() && isAccelerated)
            {
                // Start insight
                LaunchAcceleratorInsight(Main.m_MainInstance.GetSolutionSettings().IntegrateIDE,false);
            }

            m_Launcher.RunElectrify(buildCommand, run_debugger, isAccelerated, mRebuildAll);      // returns immediately

            // Monitoring is restarted on every accelerated build because the earlier DDE
            // connection may have gone stale.
            if (Main.m_MainInstance.GetSolutionSettings().MonitorBuild && mAllowDDE && isAccelerated)
            {
                // If we are beginning monitoring then we must make sure
                // to stop monitoring and start again since our connection 
                // may no longer be valid.
                string monitor_name = "";
                string port = "";

                // Make sure monitoring not stopped due to connectivity issues
                // Get monitor_name and port from the settings so we dont have to keep updating it anywhere else
                if (Main.m_MainInstance.GetSolutionSettings().GetMonitorAndPort(ref monitor_name, ref port))
                {
                    Main.m_MainInstance.m_DDClient.StopMonitoring();

                    Main.m_MainInstance.m_DDClient.StartMonitoring(monitor_name, port);
                }
            }
            Logger.GetInstance().LogInfo1("RunElectrify - DONE");
            return true;
        } // RunElectrify
        #endregion Work

        private int
        ExtractRoot( ref string command_line,
                     string       flag,
                     ref string   root,        // returned
                     bool         remove     // remove the flag value from the given string
                   )
        // Find the scope flag in the command line
        // Returns -1 if not found. 
        // Else, index of the character immediately after the flag. 
        // This could be white space, a . if its --emake-conf. or = 
        // Parameters
        // command_line - command line with flags
        // flag - e.g. --conf
        // return_root - out param
        // remove - remove the flags after extracting from command line
        {
            Logger.GetInstance().LogInfo1("ExtractRoot - command_line='" + command_line + "' flag='" + flag + "' root='" + root + "' remove=" + remove);

            // Only the first occurrence of flag followed by "=" is used. For "--emake-cm=hostA
            // --x", the flag is at 0, end is 0+10+1=11, the next space is at 16, and root becomes
            // "hostA".
            int idxFlag = command_line.IndexOf(flag + "=");
            if (idxFlag >= 0)
            {
                int end = idxFlag + flag.Length + 1;
                // end is one past "flag="; a command line that ends right at "=" gives an empty
                // root.
                if (end < command_line.Length && command_line[end] == '"')
                {
                    // For a quoted value such as --emake-cm="a b", end points at the opening quote
                    // (11) and the closing quote is at 15, so root becomes Substring(12, 3) = "a
                    // b". Removal deletes both quotes with the value but leaves "flag=" in the
                    // string.
                    int closequotepos = command_line.IndexOf('"', end + 1);
                    if (closequotepos >= 0)
                    {
                        root = command_line.Substring(end + 1, closequotepos - end - 1);
                        if (remove)
                        {
                            command_line = command_line.Remove(end, closequotepos - end + 1);
                        }
                    }
                    else
                    {
                        // A missing closing quote leaves root unchanged and reports the flag as
                        // not found.
                        Logger.GetInstance().LogError("Parse error with quoted " + flag);
                        return -1;
                    }
                }
                else
                {
                    // An unquoted value ends at the next space; if there is no space, it runs to
                    // the end of the string.
                    int next_space = command_line.IndexOf(' ', end);
                    if (next_space >= 0)
                    {
                        root = command_line.Substring(end, next_space - end);
                        if (remove)
                        {
                            command_line = command_line.Remove(end, next_space - end);
                        }
                    }
                    else
                    {
                        root = command_line.Substring(end);
                        if (remove)
                        {
                            command_line = command_line.Remove(end);
                        }
                    }
                }

                Logger.GetInstance().LogInfo1("ExtractRoot OUT - command_line='" + command_line + "' flag='" + flag + "' root='" + root + "'");

                // Callers only check whether the result is >= 0; the number itself is not used as
                // an index anywhere here.
                return idxFlag + 1;
            }

            Logger.GetInstance().LogInfo1("ExtractRoot - NOT FOUND");
            return -1;
        } // ExtractRoot


        private bool
        CheckEmakeFlags( string flag,
                         ref string root )
        // get EMAKEFLAGS from environment and parse for the scope information
        // returns: true on OK - scope_type/scope_name/filename have the scope info
        //          false is parsing failed and job should abort
        // return false if the flag is not found. 
        // Emake.conf will have to be parsed as well. 
        {
            Logger.GetInstance().LogInfo1("CheckEmakeFlags - flag=" + flag);
            // determine file type from command line
            string emake_flags = Environment.GetEnvironmentVariable("EMAKEFLAGS");
            if (emake_flags != null)
            {
                Logger.GetInstance().LogInfo1("emake_flags=" + emake_flags);
                // The environment value is parsed from a local copy with removal off, so the
                // environment variable itself is never changed.
                if (ExtractRoot(ref emake_flags, flag, ref root, false /* don't remove */) >= 0)
                    return true;
            }
            return false;
        }

        private bool
        ProcessEMakeConf( string variable,
                          ref string root )
        // Emake.conf could contain a scope declaration. Parse that. 
        // filename is installpath/i686_win32/conf/emake.conf.
        {
            Logger.GetInstance().LogInfo1("ProcessEMakeConf - START");

            // The EC_TEST_EMAKE_CONF environment variable, when set, names the conf file directly
            // and the registry lookup is skipped.
            string conf_file = Environment.GetEnvironmentVariable("EC_TEST_EMAKE_CONF");

            if (conf_file == null)
            {
                Logger.GetInstance().LogInfo1("ProcessEMakeConf - filename == null");

                // On a 64-bit OS the vendor key is read from the Wow6432Node view; a missing key
                // or an empty InstallPath means no conf file and a result of false.
                RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + (Is64Bit() ? "Wow6432Node\\" : "") + "Electric Cloud");

                if (rk == null)
                {
                    Logger.GetInstance().LogInfo1("ProcessEMakeConf - No ObteTec in registry");
                    return false;
                }

                string InstallPath = (string)rk.GetValue("InstallPath", "");


                if (InstallPath == null || InstallPath.Length == 0)
                {
                    Logger.GetInstance().LogInfo1("ProcessEMakeConf - InstallPath not in registry");
                    return false;
                }

                conf_file = InstallPath + "\\i686_win32" + "\\conf\\emake.conf";
                Logger.GetInstance().LogInfo1("ProcessEMakeConf - filename =" + conf_file);
            }

            if (!File.Exists(conf_file))
            {
                Logger.GetInstance().LogInfo1("ProcessEMakeConf - emake.conf does not exist");
                return false;
            }

            Logger.GetInstance().LogInfo1("ProcessEMakeConf - reading" + conf_file);
            // Read with the system's default ANSI code page. Each line is trimmed, and the first
            // line that contains the variable and parses successfully sets root and ends the
            // search.
            TextReader reader = new System.IO.StreamReader(conf_file, Encoding.Default);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string line_lc = line.Trim();
                if (line_lc.Contains(variable))
                {
                    Logger.GetInstance().LogInfo1("ProcessEMakeConf - reading" + line_lc);
                    if (ExtractRoot(ref line_lc, variable, ref root, false /* don't remove */) >= 0)
                    {
                        Logger.GetInstance().LogInfo1("ProcessEMakeConf - found. Returning " + root);
                        reader.Close();
                        return true;
                    }
                }
            }
            reader.Close();
            Logger.GetInstance().LogInfo1("ProcessEMakeConf - END");
            return false;
        }

        /// <summary>
        /// Checks the sources in a fixed order and stops at the first non-empty cluster-manager
        /// value: the solution setting, the EMAKE_CM environment variable, --emake-cm in
        /// EMAKEFLAGS, and then --emake-cm in the installed conf file. If all four are empty the
        /// build is not accelerated.
        /// </summary>
        private bool
        BuildIsAccelerated()
        {
            Logger.GetInstance().LogInfo1("BuildIsAccelerated - START");


            if (Main.m_MainInstance.GetSolutionSettings().ClusterManager.Length > 0)
            {
                Logger.GetInstance().LogInfo1("BuildIsAccelerated because cm is set");
                return true;
            }
            
            // Check environment
            string env = Environment.GetEnvironmentVariable("EMAKE_CM");
            if ( env != null && env.Length > 0 )
            {
                Logger.GetInstance().LogInfo1("BuildIsAccelerated because CM is set in EMAKE_CM");
                return true;
            }

            Logger.GetInstance().LogInfo1("checking EMAKEFLAGS ...");
            if ( CheckEmakeFlags( "--emake-cm", ref env) && env.Length > 0)
            {
                Logger.GetInstance().LogInfo1("BuildIsAccelerated because CM is set in EMAKEFLAGS");
                return true;
            }

            // Use the installation 
            if ( ProcessEMakeConf( "--emake-cm", ref env) && env.Length > 0)
            {
                Logger.GetInstance().LogInfo1("BuildIsAccelerated because CM is set in emake.conf");
                return true;
            }

            Logger.GetInstance().LogInfo1("BuildIsAccelerated - Not accelerated");

            return false;
        }

        #region Insight

        /// <summary>
        /// The new state is recorded even when no viewer window exists, so a viewer started later
        /// follows it. A live window moves only when the process, its main window handle and the
        /// stored pid are all present and Main can find that window.
        /// </summary>
        public void OnInsightSettingsChange(bool integrateIDE)
        {
            if (integrateIDE == m_Docked)
            {
                return;
            }
            m_Docked = integrateIDE;

            // Check if the window is showing.
            if (m_InsightProcess == null || m_InsightProcess.MainWindowHandle == IntPtr.Zero || mInsightPID == 0)
                return;

            if (Main.m_MainInstance.GetInsightWindow(mInsightPID) != null)
            {
                if (integrateIDE)
                {
                    DockInsight();
                }
                else
                {
                    UndockInsight();
                }
            }
        }

        /// <summary>
        /// Hides the hosting tool window, turns the viewer's File menu back on through DDE, and
        /// shows the viewer as its own top-level window.
        /// </summary>
        public void UndockInsight()
        {
            ShowToolWindow(false);

            Main.m_MainInstance.m_DDClient.ShowFileMenu(true);

            NativeMethods.ShowWindow(m_InsightProcess.MainWindowHandle, NativeMethods.SW_SHOW);
            m_Docked = false;
        }

        public void ShowToolWindow(bool show)
        {
            Connect.mInstance.ShowToolWindow(show);
        }

        /// <summary>
        /// Hands the viewer's main window handle to the tool window to host and hides the viewer's
        /// File menu while it is docked.
        /// </summary>
        public void DockInsight()
        {

            Connect.mInstance.ShowToolWindow(m_InsightProcess.MainWindowHandle);

            Main.m_MainInstance.m_DDClient.ShowFileMenu(false);
            NativeMethods.ShowWindow(m_InsightProcess.MainWindowHandle, NativeMethods.SW_SHOW);
            m_Docked = true;
        }

        /// <summary>
        /// With no DDE client this does nothing. If the annotation file exists, it is reloaded when
        /// the build completes and the method returns early, skipping ZoomToFit and the end log.
        /// Otherwise the viewer only zooms to fit.
        /// </summary>
        public void ReloadAnno()
        {
            Logger.GetInstance().LogInfo1("ReloadAnno - START");

            if (Main.m_MainInstance.m_DDClient == null)
                return;

            string annotationDetail = Main.m_MainInstance.GetSolutionSettings().AnnotationDetail.ToString();
            if (annotationDetail.Length > 0)
            {
                Logger.GetInstance().LogInfo1("ReloadAnno - annotationdetail =" + annotationDetail);

                string anno_file = GetAnnotationFile();
                if (File.Exists(anno_file))
                {
                    Logger.GetInstance().LogInfo1("ReloadAnno - anno_file =" + anno_file);

                    Main.m_MainInstance.m_DDClient.ReloadAtCompletion(anno_file);
                    return;
                }
            }
            Main.m_MainInstance.m_DDClient.ZoomToFit();

            Logger.GetInstance().LogInfo1("ReloadAnno - END");
        }
        /// <summary>
        /// Resets the viewer through DDE before a new build; with no client there is nothing to
        /// reset.
        /// </summary>
        private void ClearInsight()
        {
            if (Main.m_MainInstance.m_DDClient != null)
            {
                Main.m_MainInstance.m_DDClient.ResetApplication();
            }
        }

        /// <summary>
        /// If Main can show an existing viewer window for mInsightPID and DDE is allowed, that
        /// viewer is reused. It is docked if asked, and, when monitoring is not handling updates,
        /// the annotation is reloaded and the window raised. Otherwise a new process is started.
        /// Both paths return true.
        /// </summary>
        private bool LaunchAcceleratorInsight(bool dock, bool from_menu = false)
        {
           bool advMonitorAnno = Main.m_MainInstance.GetSolutionSettings().MonitorBuild
                        && mAllowDDE
                        && !Main.m_MainInstance.getUnitTesting();

            if (Main.m_MainInstance.ShowWindow(mInsightPID) && mAllowDDE)
            {
                if (dock)
                {
                    ShowToolWindow(true);
                }

                if (!advMonitorAnno)
                {
                    try
                    {
                        Logger.GetInstance().LogInfo1("LaunchAcceleratorInsight - Window Shown");

                        if (Main.m_MainInstance.m_DDClient != null)
                        {
                            Main.m_MainInstance.m_DDClient.ReloadAndRaise(GetAnnotationFile());
                            Main.m_MainInstance.m_DDClient.ZoomToFit();
                        }
                    }
                    catch (Exception e)
                    {
                        Main.m_MainInstance.ShowMessageBox("Error communicating with Insight:" + e.Message, false);
                        // A failed DDE exchange drops the client, so later calls treat the viewer
                        // as unreachable instead of failing again.
                        Main.m_MainInstance.m_DDClient = null;
                    }
                }
                Logger.GetInstance().LogInfo1("LaunchAcceleratorInsight - Return True");
                return true;
            }

            Logger.GetInstance().LogInfo1("LaunchAcceleratorInsight - Launch new Insight");

            // The old client and process belong to a viewer that can no longer be shown, so both
            // are dropped before a new one starts.
            if (Main.m_MainInstance.m_DDClient != null)
            {
                // Clear up old state
                Main.m_MainInstance.m_DDClient = null;
            }

            if (m_InsightProcess != null)
                m_InsightProcess.Dispose();
            m_InsightProcess = new System.Diagnostics.Process();
            // m_Docked is taken from settings first, so OnInsightSettingsChange compares against
            // the state this launch will produce.
            m_Docked = Main.m_MainInstance.GetSolutionSettings().IntegrateIDE;

            m_InsightProcess.StartInfo.FileName = m_InsightPath;

            Logger.GetInstance().LogInfo1("LaunchAcceleratorInsight - SetMacros");

            // $(SolutionPath)\$(AnnotationFile)  ....(3) OOTB setting for anno file
            if (m_DTE.Solution.IsOpen && Main.m_MainInstance.IsOpen())
            {
                string fn = GetAnnotationFile();
                if (fn != null)
                {
                    // A positive build id replaces the placeholder in the path; for example
                    // "C:\b\emake-@ECLOUD_BUILD_ID@.xml" with id 12 becomes "C:\b\emake-12.xml".
                    if (Main.m_MainInstance.GetBuildID() > 0)
                    {
                        // Otherwise the path to the file in the solution settings is left as-is
                        fn = fn.Replace("@ECLOUD_BUILD_ID@", Convert.ToString(Main.m_MainInstance.GetBuildID()));
                    }

                    // The viewer opens the file only if it exists; a missing file is reported only
                    // for a launch from the menu, never for a launch at build time.
                    if (File.Exists(fn))
                    {
                        m_InsightProcess.StartInfo.Arguments = SolutionSettings.Quote(fn, false);
                    }
                    else
                    {
                        // Alert - do not open the annotation
                        if (from_menu && fn.Length > 0)
                        {
                            Main.m_MainInstance.ShowMessageBox(string.Format(Main.m_MainInstance.GetString("Warning006"), fn), false);
                        }
                    }
                }
            }

            // With ErrorDialog set, the system shows its own dialog if the executable cannot be
            // started.
            m_InsightProcess.StartInfo.ErrorDialog = true;
            if (!m_InsightProcess.Start())
            {
                Main.m_MainInstance.ShowMessageBox("Warning003", true);
            }
            else
            {
                Logger.GetInstance().LogInfo1("LaunchAcceleratorInsight - WaitForInputIdle");

                // Waiting until the viewer's message loop is idle lets the DDE client and docking
                // find a window that is ready.
                m_InsightProcess.WaitForInputIdle();

                if (mAllowDDE)
                {
                    mInsightPID = m_InsightProcess.Id;

                    Main.m_MainInstance.m_DDClient = new DDEClient(mInsightPID);

                    if (dock)
                    {
                        DockInsight();
                    }
                }
            }

            Logger.GetInstance().LogInfo1("LaunchAcceleratorInsight - DONE");

            return true;
        }
        #endregion Insight

        /// <summary>
        /// About and Help are always enabled, and nothing else is enabled without an open solution.
        /// Viewer needs a viewer path and Settings only an open solution. Every other command needs
        /// a make path and no IDE build running. Cancel is enabled only while a build or root
        /// collection is running, and build or debug commands only while none is. Project commands
        /// also need at least one buildable project selected.
        /// </summary>
        public bool IsEnabled(command_type command)
        {
            Logger.GetInstance().LogInfo2("CommandHandler.IsEnabled - EXIT command=" + command);

            bool status = false;

            if (command == command_type.emake_about || command == command_type.emake_help)
                return true;
            if (!m_DTE.Solution.IsOpen || !Main.m_MainInstance.IsOpen())
            {
                status = false;
            }
            else
            {
                bool is_build_cmd = (command == command_type.emake_build ||
                                  command == command_type.emake_rebuild ||
                                  command == command_type.emake_clean);

                bool is_build_project_cmd = (command == command_type.emake_build_project ||
                                  command == command_type.emake_rebuild_project ||
                                  command == command_type.emake_clean_project);

                vsBuildState BuildState = m_DTE.Solution.SolutionBuild.BuildState;

                if (command == command_type.emake_einsight)
                {
                    if ( m_InsightPath.Length > 0)
                    {
                        status = true;
                    }
                }
                else if (command == command_type.emake_settings || command == command_type.emake_help)
                {
                    status = true;
                }
                else if (m_EmakePath.Length > 0 &&
                         BuildState != vsBuildState.vsBuildStateInProgress)
                {
                    if (command == command_type.emake_cancel)
                    {
                        if (InProgress())
                        {
                            status = true;
                        }
                    }
                    else
                    {
                        if (!InProgress())
                        {
                            if (is_build_cmd || command == command_type.emake_start_debugging)
                            {
                                status = true;
                            }
                            else if (is_build_project_cmd)
                            {
                                if (GetSelectedProjects().Count > 0)
                                {
                                    status = true;
                                }
                            }
                        }
                    }
                }
            }

            Logger.GetInstance().LogInfo2("CommandHandler.IsEnabled - EXIT status=" + status);
            return status;
        }

        // Paths to installations
        public void SetupPaths()
        {
            // The vendor key is opened here without choosing a registry view, unlike
            // ProcessEMakeConf, which chooses Wow6432Node on a 64-bit OS. A missing key leaves
            // both paths empty, so both are looked up through InPath.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Electric Cloud");

            try
            {
                if (rk != null)
                {
                    m_InsightPath = (string)rk.GetValue("ElectricInsightInstallDir", "");
                    if (m_InsightPath != null && m_InsightPath.Length > 0)
                    {
                        if (Is64Bit())
                        {
                            m_InsightPath += "\\i686_win32\\64\\bin\\einsight.exe";
                        }
                        else
                        {
                            m_InsightPath += "\\i686_win32\\bin\\einsight.exe";
                        }
                    }
                    else
                    {
                        m_InsightPath = "";
                    }
                }

                // A registry path whose file is missing falls back to the install folder and then
                // the PATH search in InPath.
                if (m_InsightPath.Length == 0 || !File.Exists(m_InsightPath))
                {
                    // Test Insight in Path
                    m_InsightPath = InPath("einsight.exe");
                }
                Logger.GetInstance().LogInfo1("Insight location is " + m_InsightPath );

                if (m_InsightPath.Length > 0)
                {
                    if (!File.Exists(m_InsightPath))
                    {
                        m_InsightPath = "";
                    }
                    else
                    {
                        FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(m_InsightPath);
                        m_InsightVersion = myFileVersionInfo.ProductVersion;

                        // This is the minimum for DDE API's. Add here later on
                        if (myFileVersionInfo.FileMajorPart > 5 ||
                            (myFileVersionInfo.FileMajorPart == 5 && myFileVersionInfo.FileMinorPart >= 2))
                        {
                            mAllowDDE = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception leaves the viewer path as far as it got, and the make-path lookup
                // below still runs.
                Logger.GetInstance().LogError("Unable to get Insight location: " + e.Message);
            }

            // If not in registry try path
            try
            {
                if (rk != null)
                {
                    m_EmakePath = (string)rk.GetValue("InstallPath", "");
                    if (m_EmakePath != null && m_EmakePath.Length > 0)
                    {
                        if (Is64Bit())
                        {
                            m_EmakePath += "\\i686_win32\\64\\bin\\emake.exe";
                        }
                        else
                        {
                            m_EmakePath += "\\i686_win32\\bin\\emake.exe";
                        }
                    }
                    else
                    {
                        m_EmakePath = "";
                    }
                }

                if (m_EmakePath.Length == 0 || !File.Exists(m_EmakePath))
                {
                    m_EmakePath = InPath("emake.exe");
                }

                // During unit testing the make path is replaced by a fixed path, and the existence
                // check below still applies to it.
                if (Main.m_MainInstance.getUnitTesting())
                {
                    m_EmakePath = "c:\\tools\\ECloud\\i686_win32\\bin\\emake.exe";
                    Logger.GetInstance().LogInfo1("Commands: Using " + m_EmakePath);
                }
                Logger.GetInstance().LogInfo1("EmakePath=" + m_EmakePath);


				// The final existence check clears the path if the file is missing, which disables
				// the build commands.
				if (m_EmakePath.Length == 0 || !File.Exists(m_EmakePath))
                {
                    m_EmakePath = "";
                }
                else if (m_EmakePath.Length > 0)
                {
                    // The version comes from the emake_largestack.exe file next to emake.exe; if
                    // that file is absent, m_EmakeVersion keeps its earlier value, which is empty
                    // at first.
                    string emakeLargeStackPath = m_EmakePath.Replace("emake.exe", "emake_largestack.exe");
                    if (File.Exists(emakeLargeStackPath))
                    {
                        FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(emakeLargeStackPath);
                        m_EmakeVersion = myFileVersionInfo.ProductVersion;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.GetInstance().LogError("Unable to get Electric Make location: " + e.Message);
            }
        }
        /// <summary>
        /// Reports whether any open document is unsaved. If enumeration fails partway, the error
        /// goes to the output window and the result reflects only the documents checked so far.
        /// </summary>
        private bool HasChanged()
        {
            Logger.GetInstance().LogInfo1("Commands.HasChanged - ENTER");

            bool hasChanged = false;
            try
            {
                foreach (Document doc in m_DTE.Documents)
                {
                    if (doc.Saved == false)
                        hasChanged = true;
                }
            }
            catch (Exception e)
            {
                Main.m_MainInstance.Output("Error [hasChanged]: " + e.Message);
            }

            Logger.GetInstance().LogInfo1("Commands.HasChanged - EXIT has_changed=" + (hasChanged ? "TRUE" : "FALSE"));
            return hasChanged;
        }

        /// <summary>
        /// Looks first in the install folder's 32-bit bin directory, whatever the OS bitness, and
        /// then in each PATH directory in order. It returns the first existing file, or "" if none
        /// is found.
        /// </summary>
        public static string InPath(string executable)
        {
            Logger.GetInstance().LogInfo1("Commands.InPath - ENTER");

            RegistryKey install_key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Electric Cloud");
            string InstallPath = install_key != null ? (string)install_key.GetValue("InstallPath", "") : "";
            if (InstallPath != null && InstallPath.Length > 0)
            {

                string install_path = InstallPath + "\\i686_win32\\bin\\" + executable;

                Logger.GetInstance().LogInfo1("Commands.InPath - trying '" + install_path + "'");

                if (File.Exists(install_path))
                {
                    return install_path;
                }
            }

            // Get your stockings...
            string path_env = Environment.GetEnvironmentVariable("PATH");

            Logger.GetInstance().LogInfo1("Commands.InPath - PATH=" + path_env);

            // Sanitize the string
            string new_path_env = "";
            // Control characters such as stray line breaks are removed from PATH before it is
            // split, so they cannot end up inside directory names.
            foreach (char c in path_env)
            {
                if (!Char.IsControl(c))
                {
                    new_path_env += c;
                }
            }

            Logger.GetInstance().LogInfo1("Commands.InPath - new_path_env=" + new_path_env);

            string[] path_array = new_path_env.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            string path = "";

            // Finally some fun
            foreach (string directory in path_array)
            {
                // Surrounding spaces and quotes are trimmed, so the entry ' "C:\Tools" ' becomes
                // C:\Tools and is tested as C:\Tools\ followed by the executable name.
                string trimmed = directory.Trim(new char[] { ' ', '\"' });
                if (trimmed.Length > 0)
                {
                    // GetFullPath rejects malformed entries by throwing; the catch skips such an
                    // entry and the search continues with the next one.
                    try
                    {
                        // Format path and check if its a directory
                        string test_path = Path.GetFullPath(trimmed + "\\" + executable);
                        Logger.GetInstance().LogInfo1("Commands.InPath - Trying=" + test_path);
                        if (File.Exists(test_path))
                        {
                            path = test_path;
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        // No worries - Its an error in the PATH env var.
                    }
                }
            }

            Logger.GetInstance().LogInfo1("Commands.InPath - EXIT - path=" + path);
            return path;
        }

        /// <summary>
        /// Returns the field's current list itself, not a copy.
        /// </summary>
        public List<Project> GetProjectsToBuild()
        {
            return mProjectsToBuild;
        }

        /// <summary>
        /// Uses the same selection walk as SetSelectedProjectName, but returns the Project objects
        /// and removes duplicates with List.Contains on those objects instead of comparing names.
        /// IsEnabled calls it to enable project commands, and PrepareToRunElectrify uses it to
        /// choose what to build.
        /// </summary>
        public List<Project> GetSelectedProjects()
        {
            Logger.GetInstance().LogInfo2("Commands.GetSelectedProjects - ENTER");

            List<Project> selected_projects = new List<Project>();

            for (int pos = 1; pos <= m_DTE.SelectedItems.Count; pos++)
            {
                SelectedItem selected_item = m_DTE.SelectedItems.Item(pos);

                // Is the selected item the Project Item
                if (selected_item.Project != null)
                {
                    if (!selected_projects.Contains(selected_item.Project) && Main.m_MainInstance.IsBuildableProject(selected_item.Project.Kind))
                        selected_projects.Add(selected_item.Project);
                }

                // Or is the project item the selected item
                if (selected_item.ProjectItem != null)
                {
                    Project project = selected_item.ProjectItem.ContainingProject;
                    if (project != null)
                    {
                        if (!selected_projects.Contains(project) && Main.m_MainInstance.IsBuildableProject(project.Kind))
                            selected_projects.Add(project);
                    }
                }
            }

            Logger.GetInstance().LogInfo2("Commands.GetSelectedProjects - EXIT");
            return selected_projects;
        }

        /// <summary>
        /// Resolves the solution's AnnotationFile setting against the solution's folder. With
        /// C:\work\app.sln, "out\a.xml" gives C:\work\out\a.xml. A value starting with a backslash
        /// or containing ':' is used as it is, and an empty setting gives C:\work\emake.xml.
        /// </summary>
        public static string GetAnnotationFile()
        {
            string sol_dir = m_DTE.Solution.FullName;
            if (sol_dir == null)
                return null;

            // An empty FullName has no backslash, so sol_dir stays empty and a relative or default
            // name comes out starting with a backslash.
            int slashpos = sol_dir.LastIndexOf('\\');
            if (slashpos >= 0)
            {
                sol_dir = sol_dir.Remove(slashpos);
            }

            string emakeout = Main.m_MainInstance.GetSolutionSettings().AnnotationFile;
            if (emakeout.Length > 0)
            {
                if (emakeout.StartsWith("\\") || emakeout.Contains(":"))
                {
                    // Trust absolute path
                }
                else
                {
                    // relative path given
                    emakeout = sol_dir + "\\" + emakeout;
                }
            }
            else
            {
                // Default
                emakeout = sol_dir + "\\emake.xml";
            }
            
            return emakeout;
        }

        /// <summary>
        /// Returns the full path of the solution file, or an empty string for a solution that has
        /// never been saved.
        /// </summary>
        public static string GetSolutionFile()
        {
            return m_DTE.Solution.FullName;
        }
    }
}
