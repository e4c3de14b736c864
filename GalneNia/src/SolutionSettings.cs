/*
 * Holds one solution's acceleration settings as an XML-serializable object and turns them into an
 * electrify command line that wraps either msbuild.exe (ecVS110 and later) or devenv.com (earlier
 * versions). GenerateCommandLine decides whether one command covers the whole solution or one line
 * is produced per project, and _GenerateCommandLine builds each line. It reads the properties,
 * finds electrify and emake under the install path from the registry, and reads emake's file
 * version to choose the annotation detail flag. It then appends build-tool arguments taken from
 * the DTE solution. GetMsBuildExe locates msbuild from the registry or from vswhere output, which
 * GetVSInstallDir caches in mVisualStudioLocation. GenerateEnvironment separately turns the
 * free-form variable text into "set" lines.
 */
using System;
using Microsoft.Win32;
using System.IO;
using EnvDTE80;
using System.Collections.Generic;

namespace GalneNia
{
    /// <summary>
    /// XmlSerializer writes and reads each public read/write property below under its element name.
    /// Elements missing from the XML leave the field initializers in place, so those initializers
    /// act as the defaults for older or partial files.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute("SolutionSettings")]
    public class SolutionSettings
    {
        /// <summary>
        /// Serialized through Version; nothing in this class reads it.
        /// </summary>
        private int m_Version;

        /// <summary>
        /// Cache of the vswhere result for GetVSInstallDir. It is private and has no property, so
        /// XmlSerializer never persists it and every new instance starts empty.
        /// </summary>
        private string mVisualStudioLocation = "";

        /// <summary>
        /// Semicolon-separated tool list, appended unquoted as --electrify-remote whenever it is
        /// non-empty; clearing it drops the flag entirely.
        /// </summary>
        private string m_ElectrifyRemote = "cl.exe;link.exe;lib.exe";
        private string m_MaxSourceFiles = "";
        /// <summary>
        /// Both enums are exposed as ints through F5Behavior and Optimization, so the XML holds
        /// their numeric values.
        /// </summary>
        private f5_behavior_type m_F5Behavior;
        private optimization_type m_Optimization;
        private bool m_AnnotationUpload;
        private bool m_AddEmakeRootsAutomatically = true;
        private bool m_PromptToAddEmakeRoots = true;
        private bool m_EnableJobcache = true; // Default to true
        /// <summary>
        /// Kept as text and appended to --emake-maxagents without quoting or numeric checks.
        /// </summary>
        private string m_MaxAgents = "";
        private bool m_MonitorBuild = true;
        private bool m_IntegrateIDE = true;
        /// <summary>
        /// Raw registry roots; when VirtualizeToolchain is on, _GenerateCommandLine expands a local
        /// copy rather than this field.
        /// </summary>
        private string m_RegistryRoot = "";
        /// <summary>
        /// Monitor and MonitorPort may be empty; GetMonitorAndPort substitutes localhost and a
        /// process-based port.
        /// </summary>
        private string m_Monitor = "";
        private string m_MonitorPort = "";
        private string m_ExcludeEnv = "";
        private string m_EnvironmentalVariables = "";
        private string m_EMakeOptions = "";
        private string m_ClusterManager = "";
        /// <summary>
        /// Empty means _GenerateCommandLine falls back to ".;%USERPROFILE%" as the emake root.
        /// </summary>
        private string m_Root = "";
        private string m_BuildLabel = "";
        private string m_BuildClass = "";
        private string m_Resource = "";
        private bool m_VirtualizeToolchain = true;
        private string m_AnnotationFile = "";
        /// <summary>
        /// Created up front, so the property getter returns an object rather than null unless a
        /// caller assigns null.
        /// </summary>
        private AnnotationDetail m_AnnotationDetail = new AnnotationDetail();

        /// <summary>
        /// The public parameterless constructor is what XmlSerializer calls before setting
        /// properties.
        /// </summary>
        public SolutionSettings()
        {
        }

        /// <summary>
        /// MemberwiseClone copies every field as it stands. Strings and value types end up
        /// independent, while a reference-typed field such as the AnnotationDetail object (if it is
        /// a class) is shared by the clone and the original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// The setters in this class compare before assigning. Since nothing else happens inside
        /// the branch, each one behaves like a plain assignment.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Version")]
        public int Version
        {
            get { return m_Version; }
            set
            {
                if (m_Version != value)
                {
                    m_Version = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("ElectrifyRemote")]
        public string ElectrifyRemote
        {
            get { return m_ElectrifyRemote; }
            set
            {
                if (m_ElectrifyRemote != value)
                {
                    m_ElectrifyRemote = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("MaxSourceFiles")]
        public string MaxSourceFiles
        {
            get { return m_MaxSourceFiles; }
            set
            {
                if (m_MaxSourceFiles != value)
                {
                    m_MaxSourceFiles = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("AddEmakeRootsAutomatically")]
        public bool AddEmakeRootsAutomatically
        {
            get { return m_AddEmakeRootsAutomatically; }
            set
            {
                if (m_AddEmakeRootsAutomatically != value)
                {
                    m_AddEmakeRootsAutomatically = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("PromptToAddEmakeRoots")]
        public bool PromptToAddEmakeRoots
        {
            get { return m_PromptToAddEmakeRoots; }
            set
            {
                if (m_PromptToAddEmakeRoots != value)
                {
                    m_PromptToAddEmakeRoots = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("EnableJobcache")]
        public bool EnableJobcache
        {
            get { return m_EnableJobcache; }
            set
            {
                if (m_EnableJobcache != value)
                {
                    m_EnableJobcache = value;
                }
            }
        }

        /// <summary>
        /// The int is cast straight to f5_behavior_type with no range check, so a number outside
        /// the enum is stored and returned unchanged.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("F5Behavior")]
        public int F5Behavior
        {
            get { return (int)m_F5Behavior; }
            set
            {
                if ((int)m_F5Behavior != value)
                {
                    m_F5Behavior = (f5_behavior_type)value;
                }
            }
        }

        /// <summary>
        /// Same int round-trip as F5Behavior, for optimization_type.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Optimization")]
        public int Optimization
        {
            get { return (int)m_Optimization; }
            set
            {
                if ((int)m_Optimization != value)
                {
                    m_Optimization = (optimization_type)value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("MonitorBuild")]
        public bool MonitorBuild
        {
            get { return m_MonitorBuild; }
            set
            {
                if (m_MonitorBuild != value)
                {
                    m_MonitorBuild = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("IntegrateIDE")]
        public bool IntegrateIDE
        {
            get { return m_IntegrateIDE; }
            set
            {
                if (m_IntegrateIDE != value)
                {
                    m_IntegrateIDE = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("ExcludeEnv")]
        public string ExcludeEnv
        {
            get { return m_ExcludeEnv; }
            set
            {
                if (m_ExcludeEnv != value)
                {
                    m_ExcludeEnv = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("MaxAgents")]
        public string MaxAgents
        {
            get { return m_MaxAgents; }
            set
            {
                if (m_MaxAgents != value)
                {
                    m_MaxAgents = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("RegistryRoot")]
        public string RegistryRoot
        {
            get { return m_RegistryRoot; }
            set
            {
                if (m_RegistryRoot != value)
                {
                    m_RegistryRoot = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Monitor")]
        public string Monitor
        {
            get { return m_Monitor; }
            set
            {
                if (m_Monitor != value)
                {
                    m_Monitor = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("MonitorPort")]
        public string MonitorPort
        {
            get { return m_MonitorPort; }
            set
            {
                if (m_MonitorPort != value)
                {
                    m_MonitorPort = value;
                }
            }
        }
       
        [System.Xml.Serialization.XmlElementAttribute("EnvironmentalVariables")]
        public string EnvironmentalVariables
        {
            get { return m_EnvironmentalVariables; }
            set
            {
                if (m_EnvironmentalVariables != value)
                {
                    m_EnvironmentalVariables = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("EMakeOptions")]
        public string EMakeOptions
        {
            get { return m_EMakeOptions; }
            set
            {
                if (m_EMakeOptions != value)
                {
                    m_EMakeOptions = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("ClusterManager")]
        public string ClusterManager
        {
            get { return m_ClusterManager; }
            set
            {
                if (m_ClusterManager != value)
                {
                    m_ClusterManager = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Root")]
        public string Root
        {
            get { return m_Root; }
            set
            {
                if (m_Root != value)
                {
                    m_Root = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("BuildLabel")]
        public string BuildLabel
        {
            get { return m_BuildLabel; }
            set
            {
                if (m_BuildLabel != value)
                {
                    m_BuildLabel = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("BuildClass")]
        public string BuildClass
        {
            get { return m_BuildClass; }
            set
            {
                if (m_BuildClass != value)
                {
                    m_BuildClass = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Resource")]
        public string Resource
        {
            get { return m_Resource; }
            set
            {
                if (m_Resource != value)
                {
                    m_Resource = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("VirtualizeToolchain")]
        public bool VirtualizeToolchain
        {
            get { return m_VirtualizeToolchain; }
            set
            {
                if (m_VirtualizeToolchain != value)
                {
                    m_VirtualizeToolchain = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("AnnotationFile")]
        public string AnnotationFile
        {
            get { return m_AnnotationFile; }
            set
            {
                if (m_AnnotationFile != value)
                {
                    m_AnnotationFile = value;
                }
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("AnnotationUpload")]
        public bool AnnotationUpload
        {
            get { return m_AnnotationUpload; }
            set
            {
                if (m_AnnotationUpload != value)
                {
                    m_AnnotationUpload = value;
                }
            }
        }

        /// <summary>
        /// The object casts force a reference comparison, so assigning a different instance with
        /// identical contents still replaces the stored one.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("AnnotationDetail")]
        public AnnotationDetail AnnotationDetail
        {
            get { return m_AnnotationDetail; }
            set
            {
                if ((object)m_AnnotationDetail != (object)value)
                {
                    m_AnnotationDetail = value;
                }
            }
        }

        /// <summary>
        /// Replaces every match of pattern, using the given StringComparison, so a case-insensitive
        /// replace is possible. Example: "aXbxc" with pattern "x", replacement "-" and
        /// OrdinalIgnoreCase finds index 1 and appends "a-", leaving idxLast at 2. It then finds
        /// index 3 and appends "b-", leaving idxLast at 4. No further match appends "c", giving
        /// "a-b-c".
        /// </summary>
        private string Replace(string original, string pattern, string replacement,
                               System.StringComparison comparisonType)
        {
            // A null original yields null, and a null or empty pattern returns the input
            // untouched; an empty pattern would otherwise match at every position.
            if (original == null)
            {
                return null;
            }
            if (String.IsNullOrEmpty(pattern))
            {
                return original;
            }
            int lenPattern = pattern.Length;
            int idxPattern = -1;
            int idxLast = 0;

            System.Text.StringBuilder result = new System.Text.StringBuilder();

            while (true)
            {
                // The next search starts one past the previous match start, and idxLast marks
                // where unconsumed text begins.
                idxPattern = original.IndexOf(pattern, idxPattern + 1, comparisonType);
                if (idxPattern < 0)
                {
                    // Append the remaining characters and exit the loop
                    result.Append(original, idxLast, original.Length - idxLast);
                    break;
                }

                result.Append(original, idxLast, idxPattern - idxLast);
                result.Append(replacement);

                idxLast = idxPattern + lenPattern;
            }

            return result.ToString();
        }

        /// <summary>
        /// Normalises the multi-line EnvironmentalVariables text into one "set" command per
        /// non-blank line. Example: "A=1\r\nset B=2" gets a newline appended and is split on '\n'
        /// into "A=1\r", "set B=2\r" and "". After trimming, the empty piece is skipped and the
        /// result is "set A=1\r\nset B=2\r\n".
        /// </summary>
        public string GenerateEnvironment()
        {
            Logger.GetInstance().LogInfo1("SolutionSettings.GenerateEnvironment");

            string fullEnvironment = "";

            if (EnvironmentalVariables.Length > 0)
            {
                fullEnvironment += EnvironmentalVariables + Environment.NewLine;
            }

            // Splitting on '\n' alone and trimming '\r' afterwards accepts both CRLF and bare LF
            // line endings.
            string[] lines = fullEnvironment.Split('\n');
            fullEnvironment = "";

            foreach (string line in lines)
            {
                char[] trimChars = new char[] { ' ', '\r', '\n' };
                string trimmedLine = line.Trim(trimChars);
                if (trimmedLine.Length > 0)
                {
                    // The prefix test lower-cases the line, so "SET X=1" is kept as is rather than
                    // becoming "set SET X=1".
                    if (!trimmedLine.ToLower().StartsWith("set "))
                    {
                        fullEnvironment += "set ";
                    }
                    fullEnvironment += trimmedLine + Environment.NewLine;
                }
            }
            Logger.GetInstance().LogInfo1("Launcher.GenerateEnvironment - EXIT: environment =" + fullEnvironment);

            return fullEnvironment;
        }

        /// <summary>
        /// From ecVS110 on, a single msbuild command handles project selection through /t targets,
        /// so one line is returned. Earlier versions get one devenv line per selected project, each
        /// followed by a newline. Example: projects A and B give two lines, A's then B's. With
        /// rebuild_all or no selected projects, a single solution-wide line is produced instead.
        /// </summary>
        public string GenerateCommandLine(string action, bool isAccelerated, IntPtr eventHandle, bool rebuild_all)
        {
            Main.vs_versions version = Main.m_MainInstance.GetVSVersion();

            if (version >= Main.vs_versions.ecVS110)
            {
                return _GenerateCommandLine( action, isAccelerated, eventHandle, null, rebuild_all );
            }

            // Older versions build one project per command line.
            List<EnvDTE.Project> projects = Main.m_MainInstance.GetCommands().m_CommandHandler.GetProjectsToBuild();
            if (rebuild_all || projects.Count == 0)
            {
                return _GenerateCommandLine( action, isAccelerated, eventHandle, null, rebuild_all );
            }

            // Starts as null; string concatenation treats null as empty, so the first += yields
            // just the first line.
            string commands = null;
            foreach (EnvDTE.Project project in projects)
            {
                commands += _GenerateCommandLine( action, isAccelerated, eventHandle, project, false ) + Environment.NewLine;
            }
            return commands;
        }

        // Returns Visual Studio install directory
        private string GetVSInstallDir()
        {
            // An empty cache counts as "not found yet", so a lookup that found nothing runs
            // vswhere again on the next call.
            if (mVisualStudioLocation.Length > 0)
                return mVisualStudioLocation;

            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;
            // vswhere is run from the x86 Program Files installer folder, with output captured and
            // no window shown.
            process.StartInfo.FileName = Environment.GetEnvironmentVariable("PROGRAMFILES(x86)") + @"\Microsoft Visual Studio\Installer\vswhere.exe";
            process.StartInfo.Arguments = @"-version ";
            // Only ecVS150 and ecVS160 get a version range appended; every other version runs with
            // "-version " and no range.
            switch (Main.m_MainInstance.GetVSVersion())
            {
                case Main.vs_versions.ecVS150:
                    process.StartInfo.Arguments += @" [15.0,16.0]";
                    break;
                case Main.vs_versions.ecVS160:
                    process.StartInfo.Arguments += @" [16.0,17.0]";
                    break;
            }

            process.Start();
            // The first "installationPath:" line wins and its trimmed remainder becomes the cached
            // path. Example: "installationPath: C:\VS" gives "C:\VS". If no such line appears, the
            // cache stays empty.
            while (!process.StandardOutput.EndOfStream)
            {
                string line = process.StandardOutput.ReadLine();
                int found = line.IndexOf("installationPath:");
                if (found >= 0)
                {
                    mVisualStudioLocation = line.Substring(found + "installationPath:".Length).Trim();
                    break;
                }
            }

            // The process is waited for and closed before returning, whether or not a path was
            // found.
            process.WaitForExit();
            process.Close();
            return mVisualStudioLocation;
        }

        /// <summary>
        /// Resolves a "$(Registry:&lt;key path&gt;@&lt;value name&gt;)" string to that registry
        /// value and returns any other string unchanged. Null or empty input gives null.
        /// </summary>
        private string Evaluate( string input )
        {
            if ( input == null || input.Length == 0 )
                return null;

            // Handle the case where the MSBuild installation directory is specified
            // as $(Registry:HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\MSBuild\ToolsVersions\14.0@MSBuildToolsPath)
            int registryPathLength = "$(Registry:".Length;
            int registryPathIndex = input.IndexOf("$(Registry:");
            int registryValueIndex = input.IndexOf("@");
            Logger.GetInstance().LogInfo1("Evaluate=" + input);
            if (registryPathIndex >= 0 && registryValueIndex >= 0)
            {
                string value;
                // The value name runs from after '@' to one character short of the end, dropping
                // the closing ')'. Example: "$(Registry:HKEY_LOCAL_MACHINE\A@B)" gives key "B".
                string key = input.Substring(registryValueIndex + 1, input.Length - registryValueIndex - 2);
                // The length drops the value name, the "$(Registry:" prefix, '@' and ')' from the
                // total, so for the example above location is "HKEY_LOCAL_MACHINE\A". This
                // arithmetic assumes the prefix starts at index 0.
                string location = input.Substring(registryPathIndex + registryPathLength, 
                                                  input.Length - key.Length - registryPathLength - 2);
                if (key.Length > 0 && location.Length > 0)
                {
                    Logger.GetInstance().LogInfo1("key=" + key);
                    Logger.GetInstance().LogInfo1("location=" + location);

					// Registry.GetValue returns the given default, null, when the value is absent,
					// so the method can return null here.
					value = (string)Registry.GetValue(location, key, null);

                    Logger.GetInstance().LogInfo1("Evaluate - output = " + value);

                    return value;
                }
            }

            Logger.GetInstance().LogInfo1("Evaluate - no changes to " + input);
            return input;
        }

        /// <summary>
        /// Returns the full path to msbuild.exe for the running Visual Studio version, or null
        /// after logging an error. Before ecVS150 the directory comes from the MSBuild
        /// ToolsVersions registry key; from ecVS150 on it is derived from the vswhere install path.
        /// </summary>
        public string GetMsBuildExe()
        {
            string msBuildDir = null;

            Main.vs_versions version = Main.m_MainInstance.GetVSVersion();
            if (version < Main.vs_versions.ecVS150)
            {
                string hklm_msbuild_tools = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\MSBuild\ToolsVersions\";
                // ecVS100 and ecVS110 both map to the 4.0 tools version. A version below ecVS150
                // that is not listed leaves the bare ToolsVersions path, which normally holds
                // neither value, so msBuildDir ends up null.
                switch (version)
                {
                    case Main.vs_versions.ecVS90:
                        hklm_msbuild_tools += @"3.5";
                        break;

                    case Main.vs_versions.ecVS100:
                        hklm_msbuild_tools += @"4.0";
                        break;

                    case Main.vs_versions.ecVS110:
                        hklm_msbuild_tools += @"4.0";
                        break;

                    case Main.vs_versions.ecVS120:
                        hklm_msbuild_tools += @"12.0";
                        break;

                    case Main.vs_versions.ecVS140:
                        hklm_msbuild_tools += @"14.0";
                        break;
                }
                // VS 2013-16 offers 32 and 64-bit MSBuild.exe; we want the former.
                if (version >= Main.vs_versions.ecVS120)
                {
                    // MSBuildToolsPath32 may itself hold a "$(Registry:...@...)" reference, so it
                    // goes through Evaluate. That also turns an empty value into null.
                    msBuildDir = Evaluate((string)Registry.GetValue(hklm_msbuild_tools, "MSBuildToolsPath32", null));
                }
                else
                {
                    msBuildDir = (string)Registry.GetValue(hklm_msbuild_tools, "MSBuildToolsPath", null);
                }
            }
            else
            {
                // Visual Studio 2017 and later do not register this, so we figure it out ourselves.
                string installDir = GetVSInstallDir();
                // ecVS150 uses the versioned "15.0" folder and ecVS160 the "Current" folder. Any
                // other version at or above ecVS150 logs an error and returns null before the
                // install-dir check.
                switch (version)
                {
                    case Main.vs_versions.ecVS150:
                        msBuildDir = installDir + @"\MSBuild\15.0\Bin";
                        break;

                    case Main.vs_versions.ecVS160:
                        msBuildDir = installDir + @"\MSBuild\Current\Bin";
                        break;

                    default:
                        Logger.GetInstance().LogError("Unrecognized Visual Studio version.");
                        return null;
                }
                // No install directory found: leave the path empty for the error below.
                if (installDir.Length == 0)
                {
                    msBuildDir = null;
                }
            }

            // TrimEnd is basically harmless.
            if (msBuildDir != null)
            {
                // Stripping trailing backslashes avoids a doubled separator when "\msbuild.exe" is
                // appended. Example: "C:\X\Bin\" becomes "C:\X\Bin".
                msBuildDir = msBuildDir.TrimEnd('\\');
            }
            Logger.GetInstance().LogInfo1("VSVersion=" + version);

            if (msBuildDir == null || msBuildDir.Length == 0)
            {
                Logger.GetInstance().LogError("Unable to find msbuild directory. Check Visual Studio installation.");
                return null;
            }

            Logger.GetInstance().LogInfo1("MSBuildDir=" + msBuildDir);
            
            return msBuildDir + @"\msbuild.exe";
        }

        /// <summary>
        /// Asks the Win32 GetShortPathName call for the short form of path, writing into a buffer
        /// of 255 characters. The call's return value is ignored, so the result is whatever the
        /// buffer holds afterwards.
        /// </summary>
        public string GetShortPath(string path)
        {
            System.Text.StringBuilder shortPath = new System.Text.StringBuilder(255);
            NativeMethods.GetShortPathName(path, shortPath, shortPath.Capacity);
            return shortPath.ToString();
        }

        /// <summary>
        /// Builds one electrify command line. Electrify and emake flags come first, then "--", then
        /// the quoted msbuild or devenv invocation with solution, targets and configuration.
        /// selectedProject is used only on the devenv path. A missing emake.exe makes the whole
        /// result an empty string after a message box.
        /// </summary>
        public string _GenerateCommandLine(string action, bool isAccelerated, IntPtr eventHandle, EnvDTE.Project selectedProject, bool rebuild_all)
        {
            Logger.GetInstance().LogInfo1("Launcher.GenerateCommandLine");

            string command = "";

            // Default install location, replaced by the InstallPath registry value when the key
            // exists. A key without that value yields "", and the tool paths then start at
            // "\i686_win32".
            string eMakeDir = @"C:\VelneVia";
            if (Main.m_MainInstance.getUnitTesting())
            {
                command = @"c:\tools\VelneVia\i686_win32\bin\electrify.exe";
            }
            else
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MelvaRel");
                if (key != null)
                {
                    eMakeDir = (string)key.GetValue("InstallPath", "");
                    Logger.GetInstance().LogInfo1("Launcher.GenerateCommandLine EmakeDir from reg=" + eMakeDir);
                    key.Close();
                }
                // The same 64-bit choice is repeated below for emake.exe, so electrify and emake
                // are taken from matching folders.
                if (CommandHandler.Is64Bit())
                {
                    command = eMakeDir + @"\i686_win32\64\bin\electrify.exe";
                }
                else
                {
                    command = eMakeDir + @"\i686_win32\bin\electrify.exe";
                }
            }
            
            if (ClusterManager.Length > 0)
            {
                command += " --emake-cm=" + Quote(ClusterManager);
            }

            // The shutdown event handle goes over as a decimal number, and is left out when there
            // is no handle or under unit testing.
            if (eventHandle != IntPtr.Zero && !Main.m_MainInstance.getUnitTesting())
            {
                command += " --emake-shutdown-event-handle=" + eventHandle.ToInt32();
            }

            // Working on local copies means toolchain expansion changes only this command line,
            // never the stored Root and RegistryRoot.
            string root = Root;
            string registryRoot = RegistryRoot;
            
            if (VirtualizeToolchain)
            {
                Virtualizer myVir = new Virtualizer(root, registryRoot, Main.m_MainInstance.GetDTE().Version, CommandHandler.Is64Bit());
                root = myVir.ExpandRoots();
                registryRoot = myVir.ExpandRegRoots();
            }

            if (root.Length > 0)
            {
                command += " --emake-root=" + Quote(root.Trim());
            }
            else
            {
                // %USERPROFILE% stays unexpanded in the string, to be expanded by whatever
                // evaluates the command line.
                command += " --emake-root=.;%USERPROFILE%";
            }

            if (BuildLabel.Length > 0)
            {
                command += " --emake-build-label=" + Quote(BuildLabel);
            }

            if (BuildClass.Length > 0)
            {
                command += " --emake-class=" + Quote(BuildClass);
            }

            if (Resource.Length > 0)
            {
                command += " --emake-resource=" + Quote(Resource);
            }

            if (AnnotationFile.Length > 0)
            {
                command += " --emake-annofile=" + Quote(AnnotationFile);
            }

            // Emake will fail if annotation detail is specified when accelerating on a build that doesn't support it.
            // (~< 15.0.12)
            string annoDetail = "";
            // Detail names are gathered only for accelerated builds, each followed by a comma.
            // Example: Basic and File give "basic,file,", and the Remove below cuts the trailing
            // comma to produce "basic,file".
            if (isAccelerated)
            {
                if (AnnotationDetail.Basic)
                {
                    annoDetail += "basic,";
                }
                if (AnnotationDetail.File)
                {
                    annoDetail += "file,";
                }
                if (AnnotationDetail.Lookup)
                {
                    annoDetail += "lookup,";
                }
                if (AnnotationDetail.Environment)
                {
                    annoDetail += "env,";
                }
                if (AnnotationDetail.Registry)
                {
                    annoDetail += "registry,";
                }
            }

			 // The else branch runs whenever no detail was gathered, including accelerated builds
			 // with every detail flag off, not only non-accelerated ones.
			 if (annoDetail.Length > 0)
			{
				command += " --emake-annodetail=";
				annoDetail = annoDetail.Remove(annoDetail.Length -1);
				command += annoDetail;
			}
			else
			{
                // If we are not accelerated, we don't check that the build supports this - and it might not (pre-Build-Accelerator), 
                // so check the version beyond which we know that this works, and make sure it does.
                // I know this is gross, but it's necessary to maintain backwards compatibility.
                string eMakePath = "";
                if (Main.m_MainInstance.getUnitTesting())
                {
                    eMakePath = @"c:\tools\VelneVia\i686_win32\bin\emake.exe";
                    Logger.GetInstance().LogInfo1("Commands: Using " + eMakePath);
                }
                else if (CommandHandler.Is64Bit())
                {
                    eMakePath = eMakeDir + @"\i686_win32\64\bin\emake.exe";
                }
                else
                {
                    eMakePath = eMakeDir + @"\i686_win32\bin\emake.exe";
                }

                // Without emake.exe the version probe cannot run, so the method abandons the
                // command and returns "".
                if (eMakePath.Length == 0 || !File.Exists(eMakePath))
                {
                    Main.m_MainInstance.ShowMessageBox("Emake path " + eMakePath + " is missing", false);
                    return "";
                }
                
                // The file version string is split on '.', and only four-part versions are
                // examined.
                string version = System.Diagnostics.FileVersionInfo.GetVersionInfo(eMakePath).FileVersion;
                bool supports_annodetail = false;
                string[] version_parse = version.Split('.');
                if (version_parse.Length == 4)
                {
                    // Let's make sure we're > 15.0.12.0 - newer builds use something like 9.0.x.0. We identify 9.0+ as 'fine' because that gives us some margin of error for a while.
                    if (version_parse[0].Length >= 4)
                    {
                        // With a major part of four or more digits, the first three parts are
                        // concatenated as text and compared as one number against 20150609.
                        // Int32.Parse throws if a part is not numeric.
                        if (Int32.Parse(version_parse[0] + version_parse[1] + version_parse[2]) >= 20150609)
                        {
                            supports_annodetail = true;
                        }
                    }
                    else if ((Int32.Parse(version_parse[0]) == 8 && Int32.Parse(version_parse[1]) >= 1) ||
                             (Int32.Parse(version_parse[0]) > 8))
                    {
                        supports_annodetail = true;
                    }
                }

                // annoDetail is always empty inside this branch, so "none" is sent exactly when
                // the version check passed.
                if (supports_annodetail && annoDetail.Length == 0)
                {
                    command += " --emake-annodetail=none";
                }
			}

            if (AnnotationUpload)
            {
                command += " --emake-annoupload=1";
            }

            if (EnableJobcache)
            {
                command += " --emake-jobcache=cl";
            }

            if (MaxAgents.Length > 0)
            {
                command += " --emake-maxagents=" + MaxAgents;
            }

            if (registryRoot.Length > 0)
            {
                command += " --emake-reg-roots=" + Quote(registryRoot);
            }

            // GetMonitorAndPort returns true on every path, so the monitor flag is added whenever
            // MonitorBuild is set.
            if (MonitorBuild)
            {
                string eMakeMonitor = "";
                string eMakeMonitorPort = "";

                if (GetMonitorAndPort(ref eMakeMonitor, ref eMakeMonitorPort))
                {
                    command += " --emake-monitor=" + eMakeMonitor + ":" + eMakeMonitorPort;
                }
            }

            if (ExcludeEnv.Length > 0)
            {
                command += " --emake-exclude-env=" + ExcludeEnv;
            }

            // Only CRLF pairs become spaces, so options typed on separate lines join into one
            // argument string; bare '\n' characters pass through.
            if (EMakeOptions.Length > 0)
            {
                command += " " + EMakeOptions.Replace("\r\n", " ");
            }

            if (ElectrifyRemote.Length > 0)
            {
                command += " --electrify-remote=" + ElectrifyRemote;
            }

            // These two electrify flags are appended unconditionally, just before the "--"
            // separator.
            command += " --electrify-localfile=y --electrifymon";

            if (Main.m_MainInstance.GetVSVersion() >= Main.vs_versions.ecVS110)
            {
                // The msbuild path is wrapped in backslash-escaped quotes because the command line
                // is evaluated once more before it runs; /m:64 allows up to 64 parallel build
                // nodes.
                command += " -- \\\"" + GetMsBuildExe() + "\\\" /nologo /m:64 ";

                string verbosity = GetMSBuildVerbosity();

                // GetMSBuildVerbosity always returns a non-empty name, so a /v: switch follows in
                // practice.
                if (verbosity.Trim().Length > 0)
                {
                    command += "/v:" + verbosity.Trim() + " ";
                }
            }
            else
            {
                // Figure out the directory to run devenv from.  I would think
                // that "devenv.com" would work, since the shell should search
                // PATH for it.  Unfortunately, I cannot make this work to
                // protect against unforeseen changes to the command, so we
                // have to go to some contortions to figure out the path
                // ourselves.

                string devenvDir = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                int lastSlash = devenvDir.LastIndexOf('\\');
                if (lastSlash >= 0)
                {
                    devenvDir = devenvDir.Substring(0, lastSlash + 1);
                }
                command += " -- \\\"" + GetShortPath(devenvDir) + "devenv.com\\\" ";
            }

            // Debug.Assert only fires in debug builds; release builds continue with whatever
            // FullName holds.
            System.Diagnostics.Debug.Assert(Main.m_MainInstance.GetDTE().Solution.FullName.Length > 0, "Shouldn't be here when there is not a selected solution");

            command += Quote(Main.m_MainInstance.GetDTE().Solution.FullName, true);

            if (Main.m_MainInstance.GetVSVersion() >= Main.vs_versions.ecVS110)
            {

                // Each selected project becomes a target, suffixed with ":action" unless the
                // action is "build". Example: projects A and B with "rebuild" give
                // "/t:A:rebuild,B:rebuild", and with "build" give "/t:A,B".
                List<EnvDTE.Project> projects = Main.m_MainInstance.GetCommands().m_CommandHandler.GetProjectsToBuild();
                
                if (rebuild_all || projects.Count == 0)
                {
                    // Build the entire Solution and pass only the target argument to MSBuild.
                    command += " /t:" + action;
                }
                else
                {
                    // MSBuild can't parse these arguments correctly so we need to strip off the last comma 
                    // after we do the loop.
                    command += " /t:";

                    foreach (EnvDTE.Project project in projects)
                    {
                        command += project.Name;

                        if (action != "build")
                        {
                            command += ":" + action;
                        }

                        command += ",";
                    }

                    // Trim(',') removes the comma left after the last project. The command starts
                    // with the electrify path, so no leading commas are affected.
                    command = command.Trim( ',' );
                }

                // Configuration and Platform share one /p switch separated by a comma, and each
                // value is quoted with escaping when it contains spaces.
                command += " /p:Configuration=" + Quote(Main.m_MainInstance.GetDTE().Solution.SolutionBuild.ActiveConfiguration.Name, true);
                command += ",Platform=" + Quote(((EnvDTE80.SolutionConfiguration2)(Main.m_MainInstance.GetDTE().Solution.SolutionBuild.ActiveConfiguration)).PlatformName, true);

                // Do the build in a non-reusable node ~<15.0.9.7; this allows us to accelerate compatible 
                // MSBuild builds that use a non-default toolset (e.g. 2010 x64).
                command += " /nodeReuse:false";
            }
            else
            {
                // devenv takes the project through /project and then the action as a switch,
                // followed by "Configuration^|Platform" in escaped quotes. Example: Debug and
                // Win32 give \"Debug^|Win32\".
                if (selectedProject != null)
                {
                    command += " /project ";
                    command += selectedProject.Name;
                }

                command += " /" + action;
                command += " \\\"" + Main.m_MainInstance.GetDTE().Solution.SolutionBuild.ActiveConfiguration.Name + "^|";
                command += ((EnvDTE80.SolutionConfiguration2)Main.m_MainInstance.GetDTE().Solution.SolutionBuild.ActiveConfiguration).PlatformName + "\\\"";
            }

            Logger.GetInstance().LogInfo1("Launcher.GenerateCommandLine - EXIT: command=" + command);

            return command;
        }

        /// <summary>
        /// Fills in the monitor host and port, using localhost when no host is set. With no port
        /// set, the port is 2710 plus the current process id, so process 1234 gives 3944; separate
        /// Visual Studio instances therefore get distinct ports. Ids past the last port wrap
        /// around. Always returns true.
        /// </summary>
        public bool GetMonitorAndPort(ref string monitor, ref string port)
        {
            // Both ref parameters are overwritten from the stored settings, so their incoming
            // values are ignored.
            monitor = Monitor;
            port = MonitorPort;

            if (monitor.Length == 0)
            {
                monitor = "localhost";
            }
            if (port.Length == 0)
            {
                System.Diagnostics.Process current = System.Diagnostics.Process.GetCurrentProcess();
                int portNum = 2710 + current.Id % (65536 - 2710);
                port = portNum.ToString();
            }

            return true;
        }

        /// <summary>
        /// Returns the solution's full path minus a trailing ".sln". Example: "C:\a\b.sln" gives
        /// "C:\a\b". The test is case-sensitive, so "b.SLN" stays whole.
        /// </summary>
        public static string GetBaseName()
        {
            Logger.GetInstance().LogInfo1("Launcher.GetBaseName");
            string baseName = Main.m_MainInstance.GetDTE().Solution.FullName;

            if (baseName.EndsWith(".sln"))
            {
                baseName = baseName.Remove(baseName.Length - 4);
            }
            Logger.GetInstance().LogInfo1("Launcher.GetBaseName: baseName=" + baseName);

            return baseName;
        }

        public string GetMSBuildVerbosity()
        {
            // Verbosity options for MSBuild 
            // /v[erbosity]Q[uiet]  N[ormal]  M[inimal]  D[etailed]  Diag[nostic]
            string msBuildVerbosity;
            // Reads Visual Studio's own MSBuild output verbosity option, so the accelerated build
            // matches the IDE setting. Values 0, 2, 3 and 4 map directly, while 1 and any unlisted
            // value fall back to "minimal".
            int outputVerbosity = (int)Main.m_MainInstance.m_DTE.Properties["Environment", "ProjectsAndSolution"].Item("MSBuildOutputVerbosity").Value;

            if (outputVerbosity == 0)
                msBuildVerbosity = "quiet";
            else if (outputVerbosity == 2)
                msBuildVerbosity = "normal";
            else if (outputVerbosity == 3)
                msBuildVerbosity = "detailed";
            else if (outputVerbosity == 4)
                msBuildVerbosity = "diagnostic";
            else
                msBuildVerbosity = "minimal";

            return msBuildVerbosity;
        }

        /// <summary>
        /// Trims the argument and wraps it in quotes only when it contains a space and no quote
        /// characters of its own; escape selects \" instead of a bare quote. Example: " my cm "
        /// becomes "my cm" in double quotes, "abc" stays abc, and "a'b c" stays unquoted.
        /// </summary>
        public static string Quote(string str, bool escape = false)
        {
            Logger.GetInstance().LogInfo1("Launcher.quote: str=" + str);
            // Remove leading and trailing whitespace from this argument since this will affect the Emake2 parser (for example CM argument)
            str = str.Trim();
            // An all-space string is empty after Trim, so the Contains(" ") test fails first and
            // str[0] is never read on an empty string.
            if (str.Contains(" ")
                    && !str.Contains("'")
                    && !str.Contains("\"")
                    && (str[0] != '"')
                    && (str[0] != '\''))
            {
                // The existing code uses a string with quotes in a few places; this will presumably be phased out, but for now, 
                // include support for escaping quotation marks since building a command line involves an extra layer of evaluation.
                if (escape)
                {
                    str = "\\\"" + str + "\\\"";
                }
                else
                {
                    str = '"' + str + '"';
                }
            }
            Logger.GetInstance().LogInfo1("Launcher.quote: exit=" + str);

            return str;
        }
    }
}
