using System;
using Extensibility;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using EnvDTE;
using EnvDTE80;
using System.Reflection;


using Microsoft.VisualStudio.OLE.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
using IVsUIShell = Microsoft.VisualStudio.Shell.Interop.IVsUIShell;
using SVsUIShell = Microsoft.VisualStudio.Shell.Interop.SVsUIShell;

namespace GalneNia
{
    /// <summary>The object for implementing an Add-in.</summary>
    public class Connect : IDTExtensibility2, IDTCommandTarget
    {

        public static Connect m_ConnectInstance;
        public DTE m_DTE;
        private AddIn m_AddInInstance;
        /// <summary>
        /// Must match the GUID later passed to FindToolWindow, or the shell cannot find the frame
        /// that CreateToolWindow2 made.
        /// </summary>
        private string guidString = "{FCF282F8-1593-4109-A23D-28E3BD4420D6}";

        private Main m_Main;
        public Window mToolWindow;
        public InsightContainer mToolWindowControl;
        public static Connect mInstance;
        private static bool mSetup;
        private bool mCreateToolWindow = true;

        /// <summary>Implements the constructor for the Add-in object. Place your initialization code within this method.</summary>
        public Connect()
        {
            m_ConnectInstance = this;
        }

        /// <summary>
        /// Only these three miscellaneous-project kinds count as unbuildable; any other GUID,
        /// including an unknown one, is buildable. The comparison is exact and case-sensitive, so
        /// the GUID must arrive upper-case and in braces.
        /// </summary>
        public bool IsBuildableProject(string projectGUID)
        {
            if (projectGUID == "{66A2671D-8FB5-11D2-AA7E-00C04F688DDE}" ||  // Miscellaneous Project
                projectGUID == "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}" ||  // Miscellaneous Project 2005
                projectGUID == "{67294A52-A4F0-11D2-AA88-00C04F688DDE}")    // Miscellaneous Project 2002
                return false;
            return true;
        }

        /// <summary>Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being loaded.</summary>
        /// <param term='application'>Root object of the host application.</param>
        /// <param term='connectMode'>Describes how the Add-in is being loaded.</param>
        /// <param term='addInInst'>Object representing this Add-in.</param>
        /// <param term='custom'>Custom arguments depending on connection mode</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            m_DTE = (DTE)application;
            m_AddInInstance = (AddIn)addInInst;
            // m_ConnectInstance is set in the constructor and mInstance here; both statics point
            // at the same add-in object.
            mInstance = this;

            // When the host starts with -embedding (matched case-insensitively), all setup is
            // skipped. m_Main then stays null, which is why OnDisconnection checks it.
            if (m_DTE.CommandLineArguments.ToLower().Contains("-embedding"))
                return;

            m_Main = new Main();
            m_Main.OnConnection(m_DTE, connectMode == ext_ConnectMode.ext_cm_Startup || connectMode == ext_ConnectMode.ext_cm_UISetup);
            Logger.GetInstance().LogInfo1("GalneNia v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

            // mSetup is static, so once a UISetup connect has created the commands, a later
            // Startup connect in the same process does not create them again.
            if (connectMode == ext_ConnectMode.ext_cm_UISetup)
            {
                Logger.GetInstance().LogInfo1("ext_cm_UISetup");
                m_Main.m_Commands.Setup();
                mSetup = true;
            }
            else if (connectMode == ext_ConnectMode.ext_cm_Startup)
            {
                Logger.GetInstance().LogInfo1("ext_cm_Startup");
                if (!mSetup)
                    m_Main.m_Commands.Setup();
                // Events are hooked up only on a Startup connect, never on a UISetup connect.
                m_Main.CreateEvents();
                m_Main.m_Commands.Startup();
            }
        }

        /// <summary>
        /// Creates the Insight window hidden, then forces the shell to create its frame using the
        /// same GUID. On any exception it shows a message, clears mToolWindow and returns false.
        /// </summary>
        public bool CreateInsightToolWindow()
        {
            try
            {
                object myControl = null;
                Windows2 windows2 = (Windows2)m_DTE.Windows;
                Assembly assembly = Assembly.GetExecutingAssembly();
                mToolWindow = windows2.CreateToolWindow2(m_AddInInstance, assembly.Location,
                                                         typeof(InsightContainer).FullName, "Insight", guidString, ref myControl);
                // Stays hidden until ShowToolWindow(IntPtr) makes it visible.
                mToolWindow.Visible = false;
                mToolWindowControl = (InsightContainer)mToolWindow.Object;

                IVsUIShell uiShell;
                IOleServiceProvider serviceProvider = (IOleServiceProvider)m_DTE;
                Guid UIShellGuid = typeof(SVsUIShell).GUID;
                Guid UIShellInterface = typeof(IVsUIShell).GUID;
                IntPtr unknownPtr;
                int HR = serviceProvider.QueryService(ref UIShellGuid, ref UIShellInterface, out unknownPtr);
                uiShell = (IVsUIShell)Marshal.GetObjectForIUnknown(unknownPtr);
                Marshal.Release(unknownPtr);

                Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame windowFrame;
                Guid guid = new Guid(guidString);
                uiShell.FindToolWindow((uint)Microsoft.VisualStudio.Shell.Interop.__VSFINDTOOLWIN.FTW_fForceCreate, ref guid, out windowFrame);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Unable to create Insight Tool Window:" + ex.Message);
                mToolWindow = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Does nothing until ShowToolWindow(IntPtr) has created the window. Hiding also detaches
        /// the hosted application through UnsetApplication.
        /// </summary>
        public void ShowToolWindow(bool show = true)
        {
            if (mToolWindow != null)
            {
                if (show)
                {
                    mToolWindow.Visible = true;
                    mToolWindowControl.Show();
                }
                else
                {
                    mToolWindow.Visible = false;
                    mToolWindowControl.UnsetApplication();
                }
            }
        }

        /// <summary>
        /// Creation is tried only once, because the flag is cleared before the attempt. After a
        /// failure mToolWindow stays null, so later calls do nothing.
        /// </summary>
        public void ShowToolWindow(IntPtr h)
        {
            if (mCreateToolWindow)
            {
                mCreateToolWindow = false;
                if (!CreateInsightToolWindow())
                    return;
            }

            if (mToolWindow != null)
            {
                mToolWindow.Visible = true;
                // Docked and made linkable every time it is shown, even if the user floated it
                // before.
                mToolWindow.IsFloating = false;
                mToolWindow.Linkable = true;
                mToolWindowControl.SetApplication(h);
                mToolWindowControl.Show();
            }
        }

        /// <summary>Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is being unloaded.</summary>
        /// <param term='disconnectMode'>Describes how the Add-in is being unloaded.</param>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
        {
            if (m_Main != null)
                m_Main.OnDisconnection();
        }

        /// <summary>Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification that the collection of Add-ins has changed.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />		
        public void OnAddInsUpdate(ref Array custom)
        {
        }

        /// <summary>Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host application has completed loading.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnStartupComplete(ref Array custom)
        {
        }

        /// <summary>Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host application is being unloaded.</summary>
        /// <param term='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnBeginShutdown(ref Array custom)
        {
        }

        /// <summary>Implements the QueryStatus method of the IDTCommandTarget interface. This is called when the command's availability is updated</summary>
        /// <param term='commandName'>The name of the command to determine state for.</param>
        /// <param term='neededText'>Text that is needed for the command.</param>
        /// <param term='status'>The state of the command in the user interface.</param>
        /// <param term='commandText'>Text requested by the neededText parameter.</param>
        /// <seealso class='Exec' />
        public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
        {

            // Logged at the most verbose level (LogInfo2), unlike Exec, which logs at LogInfo1.
            Logger.GetInstance().LogInfo2("Main.QueryStatus - ENTER");
            Main.m_MainInstance.GetCommands().QueryStatus(commandName, neededText, ref status, ref commandText);
            Logger.GetInstance().LogInfo2("Main.QueryStatus - EXIT");
        }

        /// <summary>Implements the Exec method of the IDTCommandTarget interface. This is called when the command is invoked.</summary>
        /// <param term='commandName'>The name of the command to execute.</param>
        /// <param term='executeOption'>Describes how the command should be run.</param>
        /// <param term='varIn'>Parameters passed from the caller to the command handler.</param>
        /// <param term='varOut'>Parameters passed from the command handler to the caller.</param>
        /// <param term='handled'>Informs the caller if the command was handled or not.</param>
        /// <seealso class='Exec' />
        public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
        {
            Logger.GetInstance().LogInfo1("Main.Exec - ENTER");
            Main.m_MainInstance.GetCommands().Exec(commandName, executeOption, ref varIn, ref varOut, ref handled);
            Logger.GetInstance().LogInfo1("Main.Exec - EXIT");
        }

        /// <summary>
        /// Returns the add-in instance.
        /// </summary>
        /// <returns>Return a AddIn instance.</returns>
        public AddIn GetAddInInstance()
        {
            return m_AddInInstance;
        }

    }
}
