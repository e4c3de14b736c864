/*
 * Loads a version-specific helper assembly at run time and forwards calls to it by reflection. The
 * constructor finds the install directory, picks the DLL for the running Visual Studio version,
 * creates the helper object and calls its Initialize. Each wrapper method then invokes the
 * same-named method on that object. Before construction succeeds and after Close the helper
 * reference is null, and the wrappers return 0 or null instead of calling anything.
 */
using System;
using System.Collections.Generic;
using EnvDTE;
using EnvDTE80;
using System.Xml.Serialization;
using System.Reflection;
using System.Windows.Forms;

namespace GalneNia
{
    public class VSApi
    {
        /// <summary>
        /// Null when loading failed or after Close; every wrapper checks it first.
        /// </summary>
        private object mVSApiInstance;
        private EnvDTE.DTE mDTE;
        private Type type;

        public VSApi(EnvDTE.DTE dte)
        {
            mDTE = dte;

            // Default root, replaced by the InstallPath value under the HKLM key below when that
            // value is present and non-empty.
            string velnevia_root = "c:\\VelneVia";

            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Electric Cloud");
            if (rk != null)
            {
                string install_path = (string)rk.GetValue("InstallPath", "");
                if (install_path != null && install_path.Length > 0)
                {
                    velnevia_root = install_path;
                }
                rk.Close();
            }

            // With the default root and ecVS160 the DLL path becomes
            // c:\VelneVia\i686_win32\bin\VSApi16.dll.
            velnevia_root += "\\i686_win32\\bin";

            try
            {
                string assembly_path = null;
                // An unlisted version is logged and the constructor returns with no helper,
                // leaving every wrapper in its null-returning state.
                switch (Main.m_MainInstance.GetVSVersion())
                {
                    case Main.vs_versions.ecVS90:   assembly_path = "VSApi9";   break;
                    case Main.vs_versions.ecVS100:  assembly_path = "VSApi10";  break;
                    case Main.vs_versions.ecVS110:  assembly_path = "VSApi11";  break;
                    case Main.vs_versions.ecVS120:  assembly_path = "VSApi12";  break;
                    case Main.vs_versions.ecVS140:  assembly_path = "VSApi14";  break;
                    case Main.vs_versions.ecVS150:  assembly_path = "VSApi15";  break;
                    case Main.vs_versions.ecVS160:  assembly_path = "VSApi16";  break;
                    default:
                        Logger.GetInstance().LogError("Error (VSApi): Unexpected version");
                        return;
                }

                if (assembly_path != null)
                {
                    // A missing file, a missing type (Activator then throws on the null type) or a
                    // failing constructor all land in the catch below and are only logged.
                    Assembly assembly = Assembly.LoadFile(velnevia_root + "\\" + assembly_path + ".dll");
                    type = assembly.GetType("ObteTec.VSApi");
                    mVSApiInstance = Activator.CreateInstance(type);

                    if (mVSApiInstance == null)
                    {
                        Logger.GetInstance().LogError("Error (VSApi): c is NULL");
                        return;
                    }

                    // Null when the variable is unset; it is passed to Initialize as is.
                    string debug_log = System.Environment.GetEnvironmentVariable("GALNENIA_VSAPI_DEBUG_LOG");
                    // If Initialize throws, the error is logged but mVSApiInstance is already set,
                    // so later wrapper calls still reach the helper.
                    type.InvokeMember("Initialize", BindingFlags.InvokeMethod, null, mVSApiInstance, new object[] { dte, debug_log });
                }
            }
            catch (System.Exception e)
            {
                Logger.GetInstance().LogError("Error (VSApi): " + e.Message);
            }
        }

        public int GetVSVersion()
        {
            if (mVSApiInstance != null)
            {
                // Exceptions thrown by the helper arrive wrapped in TargetInvocationException and
                // are not caught here.
                return (int)type.InvokeMember("GetVSVersion", BindingFlags.InvokeMethod, null, mVSApiInstance, null);
            }
            return 0;
        }

        public string EvaluateProject(EnvDTE.Project project, string expr)
        {
            if (mVSApiInstance != null)
            {
                return (string)type.InvokeMember("EvaluateProject", BindingFlags.InvokeMethod, null, mVSApiInstance, new object[] { project, expr });
            }
            return null;
        }

        public string EvaluateProjectItem(EnvDTE.ProjectItem project_item, string expr)
        {
            if (mVSApiInstance != null)
            {
                return (string)type.InvokeMember("EvaluateProjectItem", BindingFlags.InvokeMethod, null, mVSApiInstance, new object[] { project_item, expr });
            }
            return null;
        }

        public List<string> GetProjectItemLocations(EnvDTE.ProjectItem project_item)
        {
            if (mVSApiInstance != null)
            {
                // The helper must return a List<string>, or the cast throws InvalidCastException.
                return (List<string>)type.InvokeMember("GetProjectItemLocations", BindingFlags.InvokeMethod, null, mVSApiInstance, new object[] { project_item });
            }
            return null;
        }

        public List<string> GetProjectLocations(EnvDTE.Project project)
        {
            if (mVSApiInstance != null)
            {
                return (List<string>)type.InvokeMember("GetProjectLocations", BindingFlags.InvokeMethod, null, mVSApiInstance, new object[] { project });
            }
            return null;
        }

        public void Close()
        {
            Logger.GetInstance().LogInfo1("VSApi closing");

            if (mVSApiInstance != null)
            {
                type.InvokeMember("Close", BindingFlags.InvokeMethod, null, mVSApiInstance, null);
                // Clearing the reference makes a second Close, and any later wrapper call, skip
                // the helper.
                mVSApiInstance = null;
            }
        }
    }
}
