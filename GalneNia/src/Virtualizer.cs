/*
 * Finds build-tool locations on a Windows machine and records them as named root directories and
 * registry roots. The constructor does all the discovery: it reads the Visual Studio install path,
 * .NET SDK folder, MSBuild folder and Windows SDK folders from the registry or from vswhere.exe,
 * and hands each to a RootHandler. Callers then read the results as strings through ExpandRoots
 * and ExpandRegRoots. Lookups that fail log the problem and yield null or an empty string, and
 * AddEmakeRoot drops those values instead of registering them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using EnvDTE80;
using System.Text.RegularExpressions;

using System.Threading;

namespace GalneNia
{
    public class Virtualizer
    {
        /// <summary>
        /// Receives every root directory found; it is created in the constructor before any
        /// AddEmakeRoot call, which relies on it.
        /// </summary>
        RootHandler mRootHandler;
        /// <summary>
        /// Registry roots kept in insertion order; ExpandRegRoots joins them with semicolons.
        /// </summary>
        List<String> mEmakeRegRoots = new System.Collections.Generic.List<String>();

        /// <summary>
        /// Cache for GetVSInstallDir; an empty string means vswhere has not yet found a path.
        /// </summary>
        String mVisualStudioLocation = "";
        public Virtualizer(String root, String reg_root, String vs_version, Boolean is64bit)
        {
            // Empty pieces are dropped, so "A;;B;" yields just A and B.
            String[] reg_roots = reg_root.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (String key in reg_roots)
            {
                mEmakeRegRoots.Add(key);
            }
            mRootHandler = new RootHandler(true, root);
            AddEmakeRoot("CWD", ".", false);
            // A failed lookup returns "", and because must_exist is true, Directory.Exists("") is
            // false and the root is skipped.
            AddEmakeRoot("VisualStudioInstallationPath", GetVisualStudioInstallationPath(vs_version, is64bit), true);
            AddEmakeRoot("SDKFrameworkDir", GetSDKFrameworkDir(), true);
            // An unmapped version string becomes 0, and GetMsBuildDir returns null for it, so no
            // MSBuildDir root is added.
            AddEmakeRoot("MSBuildDir", GetMsBuildDir(GetVSVersionNumber(vs_version)), true);
            GetSDKDirs();
            // Added through the de-duplicating method, so it is not repeated if the caller's list
            // already holds this path.
            AddEmakeRegRoot("Windows SDK", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Microsoft SDKs\\Windows");
        }

        /// <summary>
        /// Maps a Visual Studio version string to the numbers GetMsBuildDir and GetVSInstallDir
        /// switch on, e.g. "15.0" to 150. Any other string gives 0.
        /// </summary>
        public int GetVSVersionNumber(String version_string)
        {
            switch (version_string)
            {
                case "10.0":
                    return 100;
                case "11.0":
                    return 110;
                case "12.0":
                    return 120;
                case "14.0":
                    return 140;
                case "15.0":
                    return 150;
                case "16.0":
                    return 160;
                default:
                    return 0;
            }
        }
        /// <summary>
        /// Resolves a value of the form "$(Registry:&lt;key path&gt;@&lt;value name&gt;)" by
        /// reading that registry value, and returns any other input unchanged. For
        /// "$(Registry:K@V)" (length 15, marker at 0, '@' at 12), the value name is the 1 character
        /// after '@' ("V") and the location is the 1 character after the marker ("K"). The final
        /// character, the closing parenthesis, is left out of both.
        /// </summary>
        String Evaluate(String input)
        {
            if (input == null || input.Length == 0) return null;

            int len_command = "$(Registry:".Length;

            int hklm_found = input.IndexOf("$(Registry:");
            int at_found = input.IndexOf("@");
            Logger.GetInstance().LogInfo1("Evaluate=" + input);
            if (hklm_found >= 0 && at_found >= 0)
            {
                string key = input.Substring(at_found + 1, input.Length - at_found - 2);
                string location = input.Substring(hklm_found + len_command, input.Length - key.Length - len_command - 2);
                if (key.Length > 0 && location.Length > 0)
                {
                    Logger.GetInstance().LogInfo1("key=" + key);
                    Logger.GetInstance().LogInfo1("location=" + location);
                    // Returns null if the value is missing.
                    String output = (String)Registry.GetValue(location, key, null);
                    Logger.GetInstance().LogInfo1("Evaluate - output = " + output);
                    return output;
                }
            }
            Logger.GetInstance().LogInfo1("Evaluate - no changes to " + input);
            return input;
        }

        /// <summary>
        /// Runs vswhere.exe and takes the first output line containing "installationPath:". The
        /// result is cached, so only the first call starts the process and later calls return the
        /// same path whatever version they pass.
        /// </summary>
        String GetVSInstallDir(int version)
        {
            if (mVisualStudioLocation.Length > 0) return mVisualStudioLocation;
            Process vswhere = new Process();
            vswhere.StartInfo.UseShellExecute = false;
            vswhere.StartInfo.RedirectStandardOutput = true;
            vswhere.StartInfo.CreateNoWindow = true;
            vswhere.StartInfo.FileName = Environment.GetEnvironmentVariable("PROGRAMFILES(x86)") + "\\Microsoft Visual Studio\\Installer\\vswhere.exe";
            vswhere.StartInfo.Arguments = "-version ";
            // 150 asks for [15.0,16.0] and 160 for [16.0,17.0]. Other versions pass no range.
            switch (version)
            {
                case 150:
                    vswhere.StartInfo.Arguments += " [15.0,16.0]";
                    break;
                case 160:
                    vswhere.StartInfo.Arguments += " [16.0,17.0]";
                    break;
                default:
                    break;
            }
            vswhere.Start();
            while (!vswhere.StandardOutput.EndOfStream)
            {
                var line = vswhere.StandardOutput.ReadLine();
                var pos = line.IndexOf("installationPath:");
                if (pos >= 0)
                {
                    mVisualStudioLocation = line.Substring(pos + "installationPath:".Length).Trim();
                    break;
                }
            }
            // Output is read to the matching line before waiting for exit.
            vswhere.WaitForExit();
            vswhere.Close();
            return mVisualStudioLocation;
        }

        /// <summary>
        /// Returns the MSBuild bin folder without a trailing backslash, or null. Versions below 120
        /// give null at once. 120 and 140 read MSBuildToolsPath32 from the registry and pass it
        /// through Evaluate. 150 and 160 build the path from the vswhere install folder, e.g. 160
        /// gives "&lt;install&gt;\MSBuild\Current\Bin".
        /// </summary>
        String GetMsBuildDir(int version)
        {
            String value = null;

            if (version < 120) return null;
            Logger.GetInstance().LogInfo1("GetMsBuildDir for version "+ version);
            if (version < 150) // before VS 2017
            {
                String location = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\MSBuild\\ToolsVersions\\";
                switch (version)
                {
                    case 120:
                        location += "12.0";
                        break;
                    case 140:
                        location += "14.0";
                        break;
                    default:
                        break;
                }
                value = Evaluate((String)Registry.GetValue(location, "MSBuildToolsPath32", null));
            }
            else  // VS version is 2017 (15.0) or 2019 (16.0)
            {
                String vs_install_location = GetVSInstallDir(version);
                if (version == 150)
                {
                    value = vs_install_location + "\\MSBuild\\15.0\\Bin";
                }
                else if (version ==160)
                {
                    value = vs_install_location + "\\MSBuild\\Current\\Bin";
                }
                else
                {
                    Logger.GetInstance().LogError("Unrecognized Visual Studio version.");
                    return null;
                }
            }
            if (value != null)
            {
                // Removes trailing backslashes so roots are stored in the same form as the other
                // lookups.
                value = value.TrimEnd('\\');
            }
            if (value==null || value.Length == 0)
            {
                Logger.GetInstance().LogError("Unable to find msbuild directory. Check Visual Studio installation.");
                return null;
            }
            Logger.GetInstance().LogInfo1("msbuild_dir= " + value);
            return value;
        }

        /// <summary>
        /// Registers a root only when it is non-null and, if must_exist is set, names an existing
        /// directory. Otherwise it returns silently.
        /// </summary>
        public void AddEmakeRoot(String from, String root, Boolean must_exist)
        {
            if (root == null) return;
            if (must_exist && !System.IO.Directory.Exists(root))
            {
                return;
            }
            mRootHandler.AddRootDir(from, "", root, root_status.added);
            Logger.GetInstance().LogInfo1("AddEmakeRoot [" + from + "] =" + root);
        }


        static Mutex mut = new Mutex();

        /// <summary>
        /// Reads InstallDir under the version's VisualStudio registry key, using the Wow6432Node
        /// branch when is64bit is set. It strips the "\Common7\IDE\" part, so "C:\VS\Common7\IDE\"
        /// becomes "C:\VS". Every failure returns "" rather than null.
        /// </summary>
        String GetVisualStudioInstallationPath(String vs_version, Boolean is64bit)
        {
            Logger.GetInstance().LogInfo1("GetVisualStudioInstallationPath - START");

            String full_path = null;
            String location = "";
            String version = vs_version;
            if (version.Length == 0)
            {
                Logger.GetInstance().LogError("Unable to get Visual Studio version");
                return "";
            }
            String arch= is64bit ? "Wow6432Node\\" : "";
            location = "HKEY_LOCAL_MACHINE\\SOFTWARE\\" + arch + "Microsoft\\VisualStudio\\" +
                version + "\\";
            // check if VisualStudioInstalled
            full_path = (String)Registry.GetValue(location, "InstallDir", null);
            if (full_path == null)
            {
                Logger.GetInstance().LogError("Unable to get Visual Studio installation path");
                return "";
            }


            // The registry InstallDir contains Common7\IDE\
            // but we only need the installation directory.
            String visual_studio_dir = Regex.Replace(full_path, @"\\Common7\\IDE\\", "", RegexOptions.IgnoreCase);
            // An unchanged length means the pattern was not present, so the value is not taken as
            // an install folder.
            if (visual_studio_dir.Length == full_path.Length)
            {
                // no change found = failure to find directory
                Logger.GetInstance().LogError("Unable to find installation directory from '" + full_path + "'");
                return "";
            }
            Logger.GetInstance().LogInfo1("installationPath=" + visual_studio_dir);
            return visual_studio_dir;
        }

        /// <summary>
        /// Returns the .NET SDK root with backslashes trimmed from both ends, or "" when the
        /// registry value is absent.
        /// </summary>
        String GetSDKFrameworkDir()
        {
            // check if SDK .NET is installed
            String SDKFrameworkDir = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\.NETFramework\\", "SDKInstallRootv2.0", null);
            if (SDKFrameworkDir == null)
            {
                return "";
            }

            String SDKFrameworkDir_trim = SDKFrameworkDir.Trim('\\');
            Logger.GetInstance().LogInfo1("GetSDKFrameworkDir=" + SDKFrameworkDir_trim);
            return SDKFrameworkDir_trim;
        }

        /// <summary>
        /// The three Windows Kits readers differ only in the value name read under Installed Roots.
        /// Each returns a trimmed path or "".
        /// </summary>
        String GetWindowsKitsRoot()
        {
            String dir = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows Kits\\Installed Roots\\", "KitsRoot", null);
            if (dir == null)
            {
                return "";
            }

            String dir_trim = dir.Trim('\\');
            Logger.GetInstance().LogInfo1("GetWindowsKitsRoot=" + dir_trim);
            return dir_trim;
        }
        
        
        String GetWindowsKitsRoot81()
        {
            String dir = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows Kits\\Installed Roots\\", "KitsRoot81", null);
            if (dir == null)
            {
                return "";
            }

            String dir_trim = dir.Trim('\\');
            Logger.GetInstance().LogInfo1("GetWindowsKitsRoot81=" + dir_trim);
            return dir_trim;
        }

        String GetWindowsKitsRoot10()
        {
            String dir = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows Kits\\Installed Roots\\", "KitsRoot10", null);
            if (dir == null)
            {
                return "";
            }

            String dir_trim = dir.Trim('\\');
            Logger.GetInstance().LogInfo1("GetWindowsKitsRoot10=" + dir_trim);
            return dir_trim;
        }



        /// <summary>
        /// Adds one root per Windows SDK version subkey, using the parent of its
        /// InstallationFolder. For example, "C:\SDKs\Windows\v7.0A\" is trimmed to
        /// "C:\SDKs\Windows\v7.0A" and cut to "C:\SDKs\Windows". If the key is missing, OpenSubKey
        /// returns null and the exception that follows is caught and logged at info level, so the
        /// constructor continues.
        /// </summary>
        void GetSDKDirs()
        {
            try
            {
                RegistryKey kmKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SDKs\\Windows");
                foreach (String sdk_version in kmKey.GetSubKeyNames())
                {
                    RegistryKey vKey = kmKey.OpenSubKey(sdk_version);
                    String installation_folder = (String)vKey.GetValue("InstallationFolder");
                    if (installation_folder != null)
                    {
                        installation_folder = installation_folder.Trim('\\');
                        int last_index = installation_folder.LastIndexOf('\\');
                        // A folder with no backslash is used whole.
                        if (last_index >= 0)
                        {
                            installation_folder = installation_folder.Substring(0, last_index);
                        }
                        AddEmakeRoot("SDK " + sdk_version, installation_folder, true);
                    }
                    vKey.Close();
                }
                kmKey.Close();
            }
            catch (Exception e)
            {
                Logger.GetInstance().LogInfo1("Error in GetSDKDirs: " + e.Message);
            }
        }

        public String ExpandRoots()
        {
            return mRootHandler.ExpandRoots(false);
        }

        /// <summary>
        /// Joins the registry roots with ';' and trims the trailing separator, so ["A","B"] gives
        /// "A;B" and an empty list gives "".
        /// </summary>
        public String ExpandRegRoots()
        {
            String result = "";
            foreach (String label in mEmakeRegRoots)
            {
                result += label + ";";
            }
            return result.Trim(';');
        }

        /// <summary>
        /// Adds a trailing backslash and lowercases the path, so "C:\Foo" and "c:\foo\" both become
        /// "c:\foo\".
        /// </summary>
        public String normalize(String fullpath)
        {
            if (!fullpath.EndsWith("\\"))
            {
                fullpath += "\\";
            }
            return fullpath.ToLower();
        }

        public void AddEmakeRegRoot(String label, String reg_root)
        {
            Logger.GetInstance().LogInfo1("AddEmakeRegRoot + [" + label + "]: reg_root=" + reg_root);
            if (!mEmakeRegRoots.Contains(reg_root))
            {
                mEmakeRegRoots.Add(reg_root);
            }
        }

    }
}
