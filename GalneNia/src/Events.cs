/*
 * Subscribes one object to the host's build, solution, selection, command and debugger events and
 * forwards each event to the Main singleton, Main.m_MainInstance, or to its command set. The
 * constructor attaches every handler and CleanUp detaches the same ones, so both lists must change
 * together. While the command set reports an accelerated build in progress, new build actions,
 * build commands and solution close requests are intercepted. Opening and closing a solution loads
 * and saves settings and moves m_Open, and adding or removing a project marks the projects as
 * changed.
 */
using System;
using System.Runtime.InteropServices;
using EnvDTE;
using System.Text;
using System.Windows.Forms;

namespace GalneNia

{
    /// <summary>
    /// Handlers for the DTE build, solution, command and debugger events. m_Open is true between
    /// Opened and AfterClosing.
    /// </summary>
    public class Events
    {
        /// <summary>
        /// Each event source is held in a field, not a local, so the object carrying the handlers
        /// stays referenced while this instance lives and CleanUp can detach from the same objects.
        /// </summary>
        private DTEEvents              m_DTEEvents;
        private BuildEvents            m_BuildEvents;
        private SolutionEvents         m_SolutionEvents;
        private SelectionEvents        m_SelectionEvents;
        private CommandEvents          m_CommandEvents;           
        private DebuggerEvents         m_DebuggerEvents;
        private EnvDTE.DTE             m_DTE;
        private bool                   m_Open;

        public bool IsOpen()
        {
            return m_Open;
        }

        /// <summary>
        /// Logger.GetInstance() is used here without a null check, so the Logger must already exist
        /// when an Events object is built.
        /// </summary>
        public Events(EnvDTE.DTE dte)
        {
            Logger.GetInstance().LogInfo1("Events.Events - ENTER");
            // The DTE is kept because OnBuildBegin cancels a build by running a command through
            // it.
            m_DTE = dte;
            EnvDTE.Events events = m_DTE.Events;
            m_DTEEvents = events.DTEEvents;
            m_BuildEvents = events.BuildEvents;
            m_SolutionEvents = events.SolutionEvents;
            m_SelectionEvents = events.SelectionEvents;
            m_CommandEvents = events.get_CommandEvents("{00000000-0000-0000-0000-000000000000}", 0);
            m_DebuggerEvents = events.DebuggerEvents;

            // Fifteen handlers are attached here; CleanUp removes the same fifteen in the same
            // order, and any handler added here needs a matching removal there.
            m_DTEEvents.OnStartupComplete += OnStartupComplete;
            m_BuildEvents.OnBuildBegin += OnBuildBegin;
            m_BuildEvents.OnBuildDone += OnBuildDone;
            m_SolutionEvents.Opened += Opened;
            m_SolutionEvents.AfterClosing += AfterClosing;
            m_SolutionEvents.Renamed += Renamed;
            m_SolutionEvents.QueryCloseSolution += QueryCloseSolution;
            m_SolutionEvents.ProjectAdded += ProjectAdded;
            m_SolutionEvents.ProjectRemoved += ProjectRemoved;
            m_SelectionEvents.OnChange += OnChange;
            m_CommandEvents.BeforeExecute += BeforeExecute;
            m_DebuggerEvents.OnEnterBreakMode += OnEnterBreakMode;
            m_DebuggerEvents.OnEnterDesignMode += OnEnterDesignMode;
            m_DebuggerEvents.OnEnterRunMode += OnEnterRunMode;
            m_DebuggerEvents.OnContextChanged += OnContextChanged;
            Logger.GetInstance().LogInfo1("Events.Events - EXIT");
        }

        /// <summary>
        /// After this runs none of the handlers fire, but the fields still point at the event
        /// sources.
        /// </summary>
        public void CleanUp()
        {
            Logger.GetInstance().LogInfo1("Events.CleanUp - ENTER");
            m_DTEEvents.OnStartupComplete -= OnStartupComplete;
            m_BuildEvents.OnBuildBegin -= OnBuildBegin;
            m_BuildEvents.OnBuildDone -= OnBuildDone;
            m_SolutionEvents.Opened -= Opened;
            m_SolutionEvents.AfterClosing -= AfterClosing;
            m_SolutionEvents.Renamed -= Renamed;
            m_SolutionEvents.QueryCloseSolution -= QueryCloseSolution;
            m_SolutionEvents.ProjectAdded -= ProjectAdded;
            m_SolutionEvents.ProjectRemoved -= ProjectRemoved;
            m_SelectionEvents.OnChange -= OnChange;
            m_CommandEvents.BeforeExecute -= BeforeExecute;
            m_DebuggerEvents.OnEnterBreakMode -= OnEnterBreakMode;
            m_DebuggerEvents.OnEnterDesignMode -= OnEnterDesignMode;
            m_DebuggerEvents.OnEnterRunMode -= OnEnterRunMode;
            m_DebuggerEvents.OnContextChanged -= OnContextChanged;
            Logger.GetInstance().LogInfo1("Events.CleanUp - EXIT");
        }

        ///////////////////////////////////////////////////////////////////////
        //
        // BuildEvents
        //
        ///////////////////////////////////////////////////////////////////////
        public void OnBuildBegin(vsBuildScope Scope, vsBuildAction Action)
        {
            // Scope is never consulted; only the build action and the in-progress state of the
            // command set decide whether the build is cancelled.
            Logger.GetInstance().LogInfo1("Main.OnBuildBegin - ENTER");

            // A clean, build, rebuild or deploy started during an accelerated build is cancelled
            // and warned about. The early return skips the EXIT log.
            if ((Action == vsBuildAction.vsBuildActionClean  ||
                Action == vsBuildAction.vsBuildActionBuild ||
                Action == vsBuildAction.vsBuildActionRebuildAll ||
                Action == vsBuildAction.vsBuildActionDeploy) &&
                Main.m_MainInstance.GetCommands().InProgress())
            {
                // The build has already begun when this event fires, so it is stopped by running
                // the Build.Cancel command rather than by a return value.
                m_DTE.ExecuteCommand("Build.Cancel", "");
                Main.m_MainInstance.ShowMessageBox("Warning004", true);
                return;
            }
            Logger.GetInstance().LogInfo1("Main.OnBuildBegin - EXIT");
        }


        /// <summary>
        /// Only logs entry and exit at level 3; build completion has no other effect here.
        /// </summary>
        public void OnBuildDone(vsBuildScope Scope, vsBuildAction Action)
        {
            Logger.GetInstance().LogInfo1("Main.OnBuildDone - ENTER");
            Logger.GetInstance().LogInfo1("Main.OnBuildDone - EXIT");
        }

        ///////////////////////////////////////////////////////////////////////
        //
        // DTEEvents
        //
        ///////////////////////////////////////////////////////////////////////
        public void OnStartupComplete()
        {
            Logger.GetInstance().LogInfo1("OnStartupComplete");
            // Host startup completion is passed straight to Main, with no state kept here.
            Main.m_MainInstance.OnStartupComplete();
        }

        ///////////////////////////////////////////////////////////////////////
        //
        // CommandEvents
        //
        ///////////////////////////////////////////////////////////////////////
        public void BeforeExecute(string Guid, int ID, object CustomIn, object CustomOut, ref bool CancelDefault)
        {
            // Logged at level 4, like OnChange. When no build is in progress, or IsBuildCommand
            // rejects the GUID and ID pair, CancelDefault is left as it arrived, so other
            // handlers' choices are not overwritten.
            Logger.GetInstance().LogInfo2("Main.BeforeExecute - ENTER");

            //
            // BUGFIX: Temporary fix to prevent debugging while accelerated build is in progress.
            //
            if (Main.m_MainInstance.GetCommands().InProgress() && Main.m_MainInstance.GetCommands().IsBuildCommand(Guid, ID))
                CancelDefault = true;

            Logger.GetInstance().LogInfo2("Main.BeforeExecute - EXIT");
        }

        ///////////////////////////////////////////////////////////////////////
        //
        // SolutionEvents
        //
        ///////////////////////////////////////////////////////////////////////
        public void Renamed(string oldname)
        {
            // oldname is ignored; only the settings file name is reset through Main.
            Logger.GetInstance().LogInfo1("Main.Renamed - ENTER");
            //
            // We closed the previous settings file when the solution was closed.  We need to reset the filename
            // so the solution name comes up correctly.
            //
            Main.m_MainInstance.SetSolutionSettingsFileName();
            Logger.GetInstance().LogInfo1("Main.Renamed - EXIT");
        }

        public void AfterClosing()
        {
            Logger.GetInstance().LogInfo1("Main.AfterClosing - ENTER");
            // Settings are saved before m_Open is cleared.
            Main.m_MainInstance.SaveSettings();
            m_Open = false;
            Logger.GetInstance().LogInfo1("Main.AfterClosing - EXIT");
        }

        /// <summary>
        /// LoadSettings runs while m_Open is still false, so IsOpen reports closed during loading.
        /// Unlike the other solution handlers, no EXIT line is logged.
        /// </summary>
        private void Opened()
        {
            Logger.GetInstance().LogInfo1("Events.Opened - ENTER");

            Main.m_MainInstance.LoadSettings();
            m_Open = true;
            // Cleared after loading, so a freshly opened solution starts with no pending project
            // changes. ProjectAdded and ProjectRemoved set the flag again.
            Main.m_MainInstance.SetProjectsHaveChanged(false);
        }


        /// <summary>
        /// Selection changes are logged at level 4 and handed to the command set unchanged.
        /// </summary>
        public void OnChange()
        {
            Logger.GetInstance().LogInfo2("Main.OnChange - ENTER");
            Main.m_MainInstance.GetCommands().OnChange();
            Logger.GetInstance().LogInfo2("Main.OnChange - EXIT");
        }

        ///////////////////////////////////////////////////////////////////////
        //
        // ProjectItemEvents
        //
        ///////////////////////////////////////////////////////////////////////
        private void ProjectAdded(EnvDTE.Project Project)
        {
            // The Project argument is not inspected; adding any project marks the whole set
            // changed until the next Opened clears it.
            Logger.GetInstance().LogInfo1("Events.ProjectAdded - ENTER");

            Main.m_MainInstance.SetProjectsHaveChanged(true);
        }

        /// <summary>
        /// Same as ProjectAdded, and the flag is never reset here.
        /// </summary>
        private void ProjectRemoved(EnvDTE.Project Project)
        {
            Logger.GetInstance().LogInfo1("Events.ProjectRemoved - ENTER");

            Main.m_MainInstance.SetProjectsHaveChanged(true);
        }

        ///////////////////////////////////////////////////////////////////////
        //
        // DebuggerEvents
        //
        ///////////////////////////////////////////////////////////////////////
        public void OnContextChanged(EnvDTE.Process newProc, EnvDTE.Program newProg, EnvDTE.Thread newThread, EnvDTE.StackFrame newStkFrame)
        {
        }

        /// <summary>
        /// Break, design and run mode all report the same debugging change. Context changes are
        /// ignored.
        /// </summary>
        public void OnEnterBreakMode(EnvDTE.dbgEventReason reason, ref EnvDTE.dbgExecutionAction execAction)
        {
            Main.m_MainInstance.GetCommands().OnChangeDebugging();
        }

        public void OnEnterDesignMode(EnvDTE.dbgEventReason reason)
        {
            Main.m_MainInstance.GetCommands().OnChangeDebugging();
        }

        public void OnEnterRunMode(EnvDTE.dbgEventReason reason)
        {
            Main.m_MainInstance.GetCommands().OnChangeDebugging();
        }

        /// <summary>
        /// The query text joins the Warning004 and Query001 strings with a newline, and the dialog
        /// offers only Yes and No.
        /// </summary>
        public void QueryCloseSolution(ref bool fCancel)
        {
            Logger.GetInstance().LogInfo1("Main.QueryCloseSolution -ENTER");

            //
            // If an accelerated build is in progress, prompt the user as to what they want.
            // Otherwise, just tear down any settings we have.
            //
            if (Main.m_MainInstance.GetCommands().InProgress())
            {
                // Yes kills the running build and lets the close go ahead; No cancels the close.
                // With no build running, fCancel is left untouched.
                if (Main.m_MainInstance.ShowQueryBox(Main.m_MainInstance.GetString("Warning004") + "\n" + Main.m_MainInstance.GetString("Query001"), false, MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    Main.m_MainInstance.GetCommands().GetLauncher().KillProcess(true);
                    fCancel = false;
                }
                else
                    fCancel = true;
            }

            // Runs even when the close was cancelled.
            Main.m_MainInstance.SetSolutionSettingsFileName();

            Logger.GetInstance().LogInfo1("Main.QueryCloseSolution - EXIT");
        }

    }
}
