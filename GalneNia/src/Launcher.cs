/*
 * Runs a build command through a Redirector and coordinates it with a named Win32 event.
 * RunElectrify first requires SaveSettings to return a non-empty result. It then creates and
 * resets an inheritable event, ends any leftover tool processes, and hands the command line and
 * environment from the solution settings to Redirector.LaunchProcess together with that event.
 * KillProcess signals the same event before asking the Redirector to stop. InProgress and IsIdle
 * only report the Redirector's state.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GalneNia
{
    public class Launcher
    {
        /// <summary>
        /// Static, so every Launcher instance shares one event handle; each RunElectrify call
        /// replaces it, and KillProcess signals whichever handle was created last.
        /// </summary>
        static IntPtr m_EventHandle;

        public Redirector m_Redirector;        

        #region Constructor / Destructor
        /// <summary>
        /// Constructor. Initializes all member variables which cannot be initialized inline.
        /// </summary>
        public Launcher()
        {
            Logger.GetInstance().LogInfo1("Launcher.Launcher - ENTER");
            m_Redirector = new Redirector();
            Logger.GetInstance().LogInfo1("Launcher.Launcher - EXIT");
        }

        #endregion

        #region MakeTargetName
        /// <summary>
        /// Return the "Make Write" target name for the given project.
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        private string MakeTargetName(string project)
        {
            // Every backslash, forward slash and dot becomes an underscore, so "src\app.vcxproj"
            // becomes "src_app_vcxproj".
            Logger.GetInstance().LogInfo1("Launcher.MakeTargetName - ENTER");

            // Swap out directory slashes
            string target = project.Replace('\\', '_').Replace('/', '_').Replace('.', '_');
            Logger.GetInstance().LogInfo1("Launcher.MakeTargetName - EXIT");
            return target;
        }
        #endregion

        private void Kill(string process)
        {
            // Every running process with this name is ended; if none match, nothing happens.
            foreach (Process proc in Process.GetProcessesByName(process))
            {
                Logger.GetInstance().LogInfo1("Killing " + process + "[" + proc.Id + "]");
                proc.Kill();
            }
        }

        private void KillProcesses()
        {
            // Called from RunElectrify just before launch, so leftover instances of these tools
            // are gone before the new run starts.
            Kill("msbuild");
            Kill("mspdbsrv");
            Kill("electrify");
            Kill("electrifymon");
            Kill("electrify_proxy");
            Kill("csc");
            Kill("link");
            Kill("cl");
        }

        #region RunElectrify
        /// <summary>
        /// Run a Make command
        /// </summary>
        /// <param name="command"></param>
        public void RunElectrify(string command, bool run_debugger, bool isAccelerated, bool rebuild_all)
        {
            Logger.GetInstance().LogInfo1("Launcher.RunElectrify - ENTER command=" + command);

            // An empty result from SaveSettings stops the run here with a message to close and
            // reopen the solution.
            if (Main.m_MainInstance.SaveSettings().Length == 0)
            {
                Main.m_MainInstance.ShowMessageBox("Error: New solutions must be closed and reopened before running emake builds");
                return;
            }

            // The process starts in the directory that holds the solution file.
            string start_dir = Path.GetDirectoryName(Main.m_MainInstance.GetDTE().Solution.FullName);

            Logger.GetInstance().LogInfo1("Launcher.LaunchProcess...");

            // Create a well known event name
            string name = "ecspawn_" + Process.GetCurrentProcess().Id;

            // This is a manual-reset event that starts unsignaled, and its name ends in this
            // process's id. For example, pid 4120 gives "ecspawn_4120".
            m_EventHandle = NativeMethods.CreateEvent(IntPtr.Zero, true, false, name);
            if (m_EventHandle == IntPtr.Zero)
            {
                Main.m_MainInstance.Output("Program Error: CreateEvent failed");
                return;
            }
            // The handle is marked inheritable so the launched process can receive it. ResetEvent
            // then clears any signal left on an event that already existed under the same name.
            NativeMethods.SetHandleInformation(m_EventHandle, NativeMethods.HANDLE_FLAGS.INHERIT, NativeMethods.HANDLE_FLAGS.INHERIT);
            NativeMethods.ResetEvent(m_EventHandle);

            KillProcesses();
            
            m_Redirector.LaunchProcess(start_dir,
                Main.m_MainInstance.GetSolutionSettings().GenerateCommandLine(command, isAccelerated, m_EventHandle,rebuild_all),
                Main.m_MainInstance.GetSolutionSettings().GenerateEnvironment(), 
                run_debugger,
                m_EventHandle);
            // Pending project changes are marked as handled once the launch request has gone to
            // the Redirector.
            Main.m_MainInstance.SetProjectsHaveChanged(false);
            Logger.GetInstance().LogInfo1("Launcher.RunElectrify - EXIT");
        }
        #endregion
        
        public bool InProgress()
        {
            Logger.GetInstance().LogInfo2("Launcher.InProgress - InProgress= " + (m_Redirector.InProgress() ? "True" : "False"));
            return m_Redirector.InProgress();
        }

        public bool IsIdle()
        {
            Logger.GetInstance().LogInfo2("Launcher.InProgress - IsIdle= " + (m_Redirector.IsIdle() ? "True" : "False"));
            return m_Redirector.IsIdle();
        }

        public void KillProcess(bool Exiting)
        {
            Logger.GetInstance().LogInfo1("Launcher.KillProcess - ENTER");
           
            // The event is signaled before the Redirector's kill call; it is the same event that
            // RunElectrify handed to the launched process.
            NativeMethods.SetEvent(m_EventHandle);

            m_Redirector.KillProcess(Exiting);

            Logger.GetInstance().LogInfo1("Launcher.KillProcess - EXIT");
        }
    }
}
