/*
 * Gathers a set of directory roots from the open Visual Studio solution: the solution and user
 * profile folders, each project's build-output folders, locations reported by mVSApi for projects
 * and items, and the folder of each project file. Each candidate goes through AddRootDir, which
 * expands $(...) macros against mCurrentProject, builds a full path, climbs to the nearest
 * existing directory, drops system and install locations, and merges the result into mEmakeRoots
 * so that no kept root lies inside another. AddSolutionRoots is meant to run on a BackgroundWorker
 * and stores the worker and progress that Tick reads, so it has to run before Tick.
 * GetNumberOfItems counts FileCount over the same project tree, so the progress can be sized.
 * mCurrentProject and mProjectDir are shared state set while one project is walked, and
 * ExpandRoots joins the kept roots into a semicolon-separated string.
 */
using System;
using System.Collections.Generic;
using EnvDTE;
using System.IO;
using Microsoft.Win32;
using System.ComponentModel;

namespace GalneNia
{
    /// <summary>
    /// One root as RootHandler builds it: Directory is an existing folder in its original case with
    /// a trailing backslash, From says where it came from, and RootStatus tells initial, added and
    /// removed roots apart.
    /// </summary>
    public class EmakeRoot
    {
        private string mFrom;
        private string mDirectory;
        private root_status mRootStatus;

        public EmakeRoot(string from, string dir, root_status status)
        {
            mFrom = from;
            mDirectory = dir;
            mRootStatus = status;
        }

        public string Directory
        {
            get { return mDirectory; }
        }
        public string From
        {
            get { return mFrom; }
        }
        public root_status RootStatus
        {
            get { return mRootStatus; }
            set { if (mRootStatus != value) mRootStatus = value; }
        }
    }

    public class RootHandler
    {
        /// <summary>
        /// Set by AddSolutionRoots and read by Tick; both stay null until that call.
        /// </summary>
        BackgroundWorker mWorker;
        Progress mProgress;

        string mProgfile;
        string mProgfile32;
        string mAlluserprofile;
        string mProgfilesx86;
        string mSysroot;

        /// <summary>
        /// True once AddRootDir stores a root. The constructor and AddSolutionRoots reset it, so
        /// AddSolutionRoots returns true only for roots stored during that call.
        /// </summary>
        bool mAddedRoots;
        /// <summary>
        /// Set only when AddSolutionRoots finishes without an exception; nothing in this class
        /// clears it.
        /// </summary>
        public bool mFinished;
        /// <summary>
        /// When false, AddRootDir also refuses paths under the Program Files variants and
        /// ALLUSERSPROFILE; SYSTEMROOT is refused either way.
        /// </summary>
        bool mAllowProgFiles;

        /// <summary>
        /// Environment variable names read once by the constructor; their normalized values are the
        /// prefixes that AddRootDir rejects.
        /// </summary>
        const string progfiles = "PROGRAMFILES";
        const string progfiles32 = "PROGRAMW6432";
        const string alluserprofiles = "ALLUSERSPROFILE";
        const string progfilesx86 = "PROGRAMFILES(x86)";
        const string sysroots = "SYSTEMROOT";
        /// <summary>
        /// Keyed by the normalize()d path, so lookups and prefix tests ignore case. Removed roots
        /// stay in the map with their flag set, and both ExpandRoots and the merge in AddRootDir
        /// skip them.
        /// </summary>
        Dictionary<string, EmakeRoot> mEmakeRoots = new Dictionary<string, EmakeRoot>();

        /// <summary>
        /// Project whose macros Evaluate expands; it is cleared at the end of AddRootsFromProject,
        /// and while it is null Evaluate returns its input unchanged.
        /// </summary>
        private Project mCurrentProject = null;
        private string mProjectDir;

        private string getEnv(string var)
        {
            return System.Environment.GetEnvironmentVariable(var);
        }

        public RootHandler(bool allow_progfiles, string root)
        {
            // The flag and the environment prefixes are set before the initial roots are added,
            // because AddRootDir filters each initial root against them.
            mAllowProgFiles = allow_progfiles;
            mProgfile = normalize(getEnv(progfiles));
            Logger.GetInstance().LogInfo1("PeldaNix: mProgfile=" + mProgfile);
            mProgfile32 = normalize(getEnv(progfiles32));
            Logger.GetInstance().LogInfo1("PeldaNix: mProgfile32=" + mProgfile32);
            mAlluserprofile = normalize(getEnv(alluserprofiles));
            Logger.GetInstance().LogInfo1("PeldaNix: mAlluserprofile=" + mAlluserprofile);
            mProgfilesx86 = normalize(getEnv(progfilesx86));
            Logger.GetInstance().LogInfo1("PeldaNix: mProgfilesx86=" + mProgfilesx86);
            mSysroot = normalize(getEnv(sysroots));
            Logger.GetInstance().LogInfo1("PeldaNix: mSysroot=" + mSysroot);

            // The root argument is split on ';' with empty pieces dropped. For example,
            // "D:\src;D:\lib" seeds two initial roots, which ExpandRoots hides when for_display is
            // set.
            foreach (string r in root.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Logger.GetInstance().LogWarning("Adding initial root: " + r);
                AddRootDir("Existing", "", r, root_status.initial);
            }
            // Seeding does not count as adding roots, so the flag starts out false.
            mAddedRoots = false;
        }

        /// <summary>
        /// Totals GetNumberOfItems over the solution's projects; the DTE Projects collection is
        /// indexed from 1.
        /// </summary>
        public int GetNumberOfItems()
        {
            int n = 0;
            for (int i = 1; i <= Main.m_MainInstance.m_DTE.Solution.Projects.Count; ++i)
            {
                Project project = Main.m_MainInstance.m_DTE.Solution.Projects.Item(i);
                n += GetNumberOfItems(project);
            }
            return n;
        }

        /// <summary>
        /// Called once per file index during the scan. A pending cancellation throws before the
        /// progress moves, and the exception unwinds to AddSolutionRoots, which then returns false.
        /// </summary>
        public void Tick()
        {
            Logger.GetInstance().LogInfo1("Tick");
            if (mWorker.CancellationPending)
            {
                Logger.GetInstance().LogInfo1("Throwing ProgressException");
                throw new ProgressException("Process cancelled");
            }
            mProgress.Tick();
        }


        /// <summary>
        /// Mirrors the walk in AddRootsFromProject: a project with no file path counts 0,
        /// subprojects recurse, and other items add their file counts. The total therefore equals
        /// the number of Tick calls in a full scan.
        /// </summary>
        public int GetNumberOfItems(Project project)
        {
            // mProjectDir only holds the project file here; AddRootsFromProject sets it to each
            // project's folder before AddLocations reads it as the base for relative locations.
            mProjectDir = project.FullName;
            if (mProjectDir == null || mProjectDir.Length == 0)
            {
                return 0;
            }

            if (project.ProjectItems == null)
            {
                return 0;
            }
            int n = 0;
            foreach (ProjectItem p in project.ProjectItems)
            {
                if (p.SubProject != null)
                {
                    n += GetNumberOfItems(p.SubProject);
                }
                else
                {
                    n += GetNumberOfItems(p);
                }
            }
            return n;
        }

        /// <summary>
        /// Counts this item's files plus those of nested items. A subproject nested under an item
        /// is only logged and adds nothing, as in AddRootsFromProjectItem.
        /// </summary>
        public int GetNumberOfItems(ProjectItem p)
        {
            int n = p.FileCount;
            if (p.ProjectItems == null)
            {
                return n;
            }
            foreach (ProjectItem item in p.ProjectItems)
            {
                if (item.SubProject != null)
                {
                    Logger.GetInstance().LogInfo1("Unexpected!");
                }
                else
                {
                    n += GetNumberOfItems(item);
                }
            }
            return n;
        }

        /// <summary>
        /// Adds the solution folder, then %USERPROFILE%, then every project's roots. Any exception,
        /// cancellation included, is logged and gives false without setting mFinished.
        /// </summary>
        public bool AddSolutionRoots(BackgroundWorker worker, Progress progress)
        {
            mWorker = worker;
            mProgress = progress;
            Logger.GetInstance().LogInfo1("AddSolutionRoots");
            mAddedRoots = false;
            try
            {
                string sln = Main.m_MainInstance.GetDTE().Solution.FullName;
                // Cuts the solution file name at its last backslash, so "C:\Work\App.sln" gives
                // "C:\Work". A name with no backslash is kept whole, and an empty name is ignored
                // by AddRootDir.
                int index = sln.LastIndexOf('\\');
                if (index >= 0)
                {
                    sln = sln.Substring(0, index);
                }
                // These two use an empty cwd while mCurrentProject is still null, so they are
                // taken literally without macro expansion.
                AddRootDir("Solution directory", "", sln, root_status.added);

                string userdir = getEnv("USERPROFILE");
                AddRootDir("%USERPROFILE%", "", userdir, root_status.added);

                for (int i = 1; i <= Main.m_MainInstance.m_DTE.Solution.Projects.Count; ++i)
                {
                    Project project = Main.m_MainInstance.m_DTE.Solution.Projects.Item(i);
                    AddRootsFromProject(project);
                }

            }
            catch (System.Exception e)
            {
                if (e is ProgressException)
                {
                    Logger.GetInstance().LogError("AddSolutionRoots - Cancelled: " + e.Message);
                }
                else
                {
                    Logger.GetInstance().LogError("AddSolutionRoots - Error: " + e.Message);
                }
                return false;
            }
            Logger.GetInstance().LogInfo1("AddSolutionRoots mAddedRoots = " + mAddedRoots.ToString());
            mFinished = true;
            return mAddedRoots;
        }

        /// <summary>
        /// Expands $(...) macros through mVSApi using the current project's settings. With no
        /// current project, or with null or empty input, the input comes back unchanged.
        /// </summary>
        private string Evaluate(string var)
        {
            if (mCurrentProject == null)
            {
                Logger.GetInstance().LogError("AddSolutionRoots.Evaluate(" + var + ") : mCurrentProject is null");
                return var;
            }
            if (var == null || var.Length == 0)
            {
                return var;
            }
            string expanded = Main.m_MainInstance.mVSApi.EvaluateProject(mCurrentProject, var);
            Logger.GetInstance().LogInfo1("AddSolutionRoots.Evaluate(" + var + ")=" + expanded);
            return expanded;
        }

        private void AddRootFromVariable(string var, string projectDir)
        {
            // Wraps the property name as a macro, so "OutDir" becomes "$(OutDir)", and passes the
            // project folder as cwd so that a relative output folder resolves under the project;
            // the name itself becomes the From label.
            AddRootDir(var, projectDir, Evaluate("$(" + var + ")"), root_status.added);
        }

        /// <summary>
        /// A location's path may hold several ';'-separated values. FILE adds each path's parent
        /// folder, DIRECTORY adds the path itself, and EITHER lets the filesystem decide; relative
        /// paths resolve against mProjectDir.
        /// </summary>
        private void AddLocations(string project_item_name, List<string> list)
        {
            if (list == null)
            {
                return;
            }
            foreach (string location in list)
            {
                // location is category|type|path
                string[] items = location.Split(new char[] { '|' });
                // A path that itself contains '|' splits into more than three parts and is
                // skipped, just like a short entry.
                if (items.Length != 3)
                {
                    Logger.GetInstance().LogError("ProcessProjectItem - Expecting 3 items: location='" + location + "'");
                    continue;
                }
                string category = items[0];
                string name = items[1];
                string text = items[2];
                // For an Error entry, the text is logged as a message and nothing is added.
                if (category == "Error")
                {
                    Logger.GetInstance().LogError("ProcessProjectItem - Error:" + text);
                    continue;
                }
                Logger.GetInstance().LogInfo1("ProcessProjectItem - category=" + category + ": " + name + "'='" + text + "'");
                // The From label joins the item name and the location name, for example
                // "App,IncludePath".
                string from = project_item_name + "," + name;
                if (category == "FILE")
                {
                    AddRootFileFromList(from, mProjectDir, text);
                }
                else if (category == "DIRECTORY")
                {
                    AddRootDirFromList(from, mProjectDir, text);
                }
                else if (category == "EITHER")
                {
                    AddRootDirOrFileFromList(from, mProjectDir, text);
                }
                else
                {
                    Logger.GetInstance().LogError("ProcessProjectItem - Unexpected category:" + category);
                }
            }
        }

        // Try adding roots from project
        private void AddRootsFromProject(Project project)
        {
            Logger.GetInstance().LogInfo1("AddRootsFromProject - " + project.Name);

            // Set before the early return so that Evaluate uses this project's macros for every
            // root added below.
            mCurrentProject = project;
            string projectDir = project.FullName;
            if (projectDir == null || projectDir.Length == 0)
            {
                return;
            }
            // Turns the project file path into its folder, so "C:\Work\App\App.vcxproj" gives
            // "C:\Work\App".
            int index = projectDir.LastIndexOf('\\');
            if (index >= 0)
            {
                projectDir = projectDir.Substring(0, index);
            }
            Logger.GetInstance().LogInfo1("projectDir = " + projectDir);
            mProjectDir = projectDir;
            // AddRootDir keeps only the widest of nested paths, so the order of these calls does
            // not change which directories survive. For example, if IntDir lies inside ProjectDir,
            // adding ProjectDir marks IntDir removed.
            AddRootFromVariable("IntDir", projectDir);
            AddRootFromVariable("OutDir", projectDir);
            AddRootFromVariable("TargetDir", projectDir);
            AddRootFromVariable("ProjectDir", projectDir);
            // Only the folder part of the evaluated TargetFilename is added; a value without a
            // backslash adds nothing.
            AddRootDirForFile("TargetFilename", projectDir, Evaluate("$(TargetFilename)"));

            // Locations reported for the project as a whole; item-level locations are read per
            // item in ProcessProjectItem.
            AddLocations(project.Name, Main.m_MainInstance.mVSApi.GetProjectLocations(project));

            if (project.ProjectItems == null)
            {
                return;
            }

            foreach (ProjectItem p in project.ProjectItems)
            {
                if (p.SubProject != null)
                {
                    AddRootsFromProject(p.SubProject);
                    // The nested call clears mCurrentProject and leaves mProjectDir at the
                    // subproject, so both are set back for this project's remaining items.
                    mCurrentProject = project;
                    mProjectDir = projectDir;
                }
                else
                {
                    AddRootsFromProjectItem(p);
                }
            }
            // Cleared so that Evaluate calls made outside a project walk leave their input
            // unchanged.
            mCurrentProject = null;
        }

        private void ProcessProjectItem(ProjectItem p)
        {
            Logger.GetInstance().LogInfo1("ProcessProjectItem name=" + p.Name);
            AddLocations(p.Name, Main.m_MainInstance.mVSApi.GetProjectItemLocations(p));
        }
        // p is a source file
        private void AddRootsFromProjectItem(ProjectItem p)
        {
            Logger.GetInstance().LogInfo1("AddRootsFromProjectItem - " + p.Name + " has " + p.FileCount + " files");

            ProcessProjectItem(p);

            // FileNames is indexed from 1 to FileCount. Each file's folder is added with an empty
            // cwd, so a relative name resolves against the process's current directory.
            for (short index = 1; index <= p.FileCount; index++)
            {
                Logger.GetInstance().LogInfo1("Index=" + index);
                // A failure on one file is logged and skipped, so the remaining files are still
                // scanned.
                try
                {
                    Logger.GetInstance().LogInfo1("Found '" + p.get_FileNames(index) + "\"");
                    AddRootDirForFile("Project " + p.Name, "", p.get_FileNames(index));
                }
                catch (System.Exception e)
                {
                    Logger.GetInstance().LogInfo1("Error: " + e.Message);
                }
                // Tick sits outside the try, so its ProgressException is not swallowed here. It
                // runs for every index, failed or not, which keeps the count in step with
                // GetNumberOfItems.
                Tick();
            }
            if (p.ProjectItems == null)
            {
                return;
            }
            foreach (ProjectItem x in p.ProjectItems)
            {
                if (x.SubProject != null)
                {
                    Logger.GetInstance().LogInfo1("Unexpected!");
                }
                else
                {
                    AddRootsFromProjectItem(x);
                }
            }
        }

        /// <summary>
        /// Emits "dir;" for each kept root, for example "C:\Work\;D:\lib\;". Removed roots are
        /// always left out. With for_display, initial roots are left out too and each entry carries
        /// its From label, as in "C:\Work\ (Solution directory);".
        /// </summary>
        public string ExpandRoots(bool for_display = false)
        {
            string r = "";
            Logger.GetInstance().LogInfo1("ExpandRoots");
            foreach (KeyValuePair<string, EmakeRoot> pair in mEmakeRoots)
            {
                if (pair.Value.RootStatus == root_status.removed)
                {
                    Logger.GetInstance().LogInfo1(pair.Value.Directory + " has been removed");
                    continue;
                }
                if (for_display && (pair.Value.RootStatus == root_status.initial))
                {
                    Logger.GetInstance().LogInfo1(pair.Value.Directory + " was an initial root");
                    continue;
                }
                r += pair.Value.Directory;
                if (for_display)
                {
                    r += " (" + pair.Value.From + ")";
                }
                r += ";";
            }
            Logger.GetInstance().LogInfo1("ExpandRoots: emake_root=" + r.ToString());
            return r;
        }

        /// <summary>
        /// Lower-cases the path and ensures one trailing backslash, so "C:\Windows" becomes
        /// "c:\windows\". The backslash makes prefix tests match whole components: "c:\prog\" does
        /// not prefix "c:\programs\". Empty or null input gives "", so the Length &gt; 0 checks in
        /// AddRootDir skip unset variables.
        /// </summary>
        private string normalize(string path)
        {
            if (path == null || path.Length == 0)
            {
                return "";
            }
            Logger.GetInstance().LogInfo1("normalize path=" + path);
            string s = path;
            s = s.ToLower();
            if (s.Substring(s.Length - 1) != "\\")
            {
                s += "\\";
            }
            Logger.GetInstance().LogInfo1("normalize newpath=" + s);
            return s;
        }

        // This routine determines if the caller specified a
        // directory or a file in the path.
        // It first assumes that it is a dirctory. In this case
        // the directory part of the complete path is added.
        // If the user doesn't end with '\', then it is however
        // necessary to check if it actually is just a file.
        // In this case (the name isn't ending with '\'), the
        // last part of the path is removed if it's a file, and
        // the path component is added
        private void AddRootDirOrFile(string from, string cwd, string filename)
        {
            // Example: "out\gen" that does not exist is treated as a file, so its parent "out" is
            // the folder tried. "..\include" that is an existing folder is added as a folder.
            Logger.GetInstance().LogInfo1("AddRootDirOrFile (" + from + ") cwd=" + cwd + " filename=" + filename);
            if (filename.Length == 0) return;
            bool isDir = false;
            if (filename.Substring(filename.Length - 1) == "\\")
            {
                isDir = true;
            }
            else
            {
                // Macros are expanded here only to test the filesystem; the unexpanded strings are
                // passed on, and AddRootDir expands them again.
                string fullpath = System.IO.Path.GetFullPath(System.IO.Path.Combine(Evaluate(cwd), Evaluate(filename)));
                Logger.GetInstance().LogInfo1("AddRootDirOrFile fullpath=" + fullpath);
                // An existing file, or a path that is neither a file nor a folder, falls through
                // and is handled as a file.
                if (!System.IO.File.Exists(fullpath))
                {
                    Logger.GetInstance().LogInfo1("AddRootDirOrFile file does not exist");
                    if (System.IO.Directory.Exists(fullpath))
                    {
                        Logger.GetInstance().LogInfo1("AddRootDirOrFile directory does exist");
                        isDir = true;
                    }
                }
            }
            if (isDir)
            {
                AddRootDir(from, cwd, filename, root_status.added);
            }
            else
            {
                AddRootDirForFile(from, cwd, filename);
            }
        }

        private void AddRootDirForFile(string from, string cwd, string filename)
        {
            // Null returns quietly; an empty string finds no backslash and also adds nothing.
            if (filename == null)
            {
                return;
            }
            Logger.GetInstance().LogWarning("RootHandler::AddRootDirForFile - cwd = '" + cwd + "' filename = '" + filename + "'");
            // remove filename component of path, e.g c:\az\blah.txt -> c:\az\
            int index = filename.LastIndexOf('\\');
            // A name without any backslash, such as "app.exe", adds nothing.
            if (index >= 0)
            {
                string directory = filename.Substring(0, index);
                AddRootDir(from, cwd, directory, root_status.added);
            }
        }

        /// <summary>
        /// Splits on ';', drops empty pieces and trims each one, as the other two list helpers do.
        /// A failure on one piece is caught here so the rest are still tried.
        /// </summary>
        public void AddRootDirOrFileFromList(string from, string cwd, string dir)
        {
            foreach (string s in dir.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Logger.GetInstance().LogWarning("RootHandler::AddRootDirFromList " + s.Trim());
                try
                {
                    AddRootDirOrFile(from, cwd, s.Trim());
                }
                catch (System.Exception e)
                {
                    // As in AddRootDir, a path that cannot be resolved, such as one with a
                    // wildcard, is logged and skipped; the scan goes on.
                    Logger.GetInstance().LogError("Warning: Unable to add emake root " + cwd + "\\" + s.Trim() + " (" + e.Message + ")");
                }
            }
        }

        /// <summary>
        /// Adds the parent folder of each ';'-separated path.
        /// </summary>
        public void AddRootFileFromList(string from, string cwd, string dir)
        {
            foreach (string s in dir.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Logger.GetInstance().LogWarning("RootHandler::AddRootFileFromList " + s.Trim());
                AddRootDirForFile(from, cwd, s.Trim());
            }
        }

        /// <summary>
        /// Adds each ';'-separated path as a folder; AddRootDir catches its own failures.
        /// </summary>
        public void AddRootDirFromList(string from, string cwd, string dir)
        {
            foreach (string s in dir.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Logger.GetInstance().LogWarning("RootHandler::AddRootDirFromList " + s.Trim());
                AddRootDir(from, cwd, s.Trim(), root_status.added);
            }
        }

        /// <summary>
        /// Filter and merge step used for every root. It expands macros, combines the result with
        /// cwd into a full path, climbs to the nearest existing folder and rejects excluded
        /// locations. It then drops the new path if a kept root covers it, or marks kept roots that
        /// the new path covers as removed. Any exception is logged and nothing is stored.
        /// </summary>
        public void AddRootDir(string from, string cwd, string dir, root_status status = root_status.added)
        {
            // An empty or null dir adds nothing, for example a macro that evaluated to nothing in
            // AddRootFromVariable.
            if (dir == null || dir.Length == 0)
            {
                return;
            }
            try
            {
                Logger.GetInstance().LogWarning("RootHandler::AddRootDir from " + from + ": cwd = '" + cwd + "' dir = '" + dir + "'");
                // Path.Combine ignores cwd when dir is already absolute: cwd "C:\Work\App" with
                // dir "D:\out" gives "D:\out".
                cwd = Evaluate(cwd);
                dir = Evaluate(dir); // may be expanded

                // directory could contain stuff like $(SolutionDir).
                string directory = System.IO.Path.GetFullPath(System.IO.Path.Combine(cwd, dir));
                // Kept for the From label in case the climb below lands on a parent folder.
                string original_directory = directory;
                bool created = true;

                // GetFullPath resolves ".." parts and makes a relative result absolute. A result
                // without a drive colon, such as a \\server\share path, is not added.
                Logger.GetInstance().LogInfo1("RootHandler::AddRootDir - directory = " + directory);

                // colon indicates specify a drive
                if (directory.IndexOf(':') < 0)
                {
                    Logger.GetInstance().LogInfo1("RootHandler::AddRootDir Warning: " + directory + " is not a full path");
                    return;
                }

                Logger.GetInstance().LogInfo1("Starting with '" + directory + "'");
                // trim trailing \\
                directory = directory.TrimEnd(new char[] { '\\' });
                // Messy API - need to strip filename and get the root directory that exists
                while (!System.IO.Directory.Exists(directory))
                {
                    // The climb goes up one level per pass. For example, a missing
                    // "C:\Work\out\Debug" becomes "C:\Work\out" if that folder exists; the root
                    // then counts as not created, and its From gains " was C:\Work\out\Debug".
                    created = false;
                    Logger.GetInstance().LogInfo1("Directory '" + directory + "' does not exist.");
                    int ichar = directory.LastIndexOf('\\');
                    if (ichar < 0)
                    {
                        Logger.GetInstance().LogInfo1("Directory '" + directory + "' does not contain backslash");
                        break;
                    }
                    directory = directory.Substring(0, ichar);
                    Logger.GetInstance().LogInfo1("Trying '" + directory + "'...");
                }
                // Restores one trailing backslash, so the stored Directory ends with it and
                // normalize leaves it as is.
                directory += "\\";
                string tmpDirName = normalize(directory);
                // The c:\ drive root itself is never added, including when the climb ended at the
                // drive.
                if (tmpDirName == "c:\\")
                {
                    return;
                }
                if (tmpDirName.StartsWith("c:\\cygwin"))
                {
                    return;
                }

                // Paths under this key's InstallPath value are skipped. The value is lower-cased
                // to match the normalized path, and a missing key or empty value skips the test.
                RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\MelvaRel");
                if (key != null)
                {
                    string product_dir = (string)key.GetValue("InstallPath", "");
                    key.Close();
                    if (product_dir != null && product_dir.Length > 0 && tmpDirName.StartsWith(product_dir.ToLower()))
                    {
                        return;
                    }
                }

                // The trailing backslash from normalize keeps c:\program files\ from matching
                // c:\program files (x86)\, so each variant needs its own test.
                if (!mAllowProgFiles)
                {
                    Logger.GetInstance().LogInfo1("mProgfile=" + mProgfile);
                    if (mProgfile.Length > 0 && tmpDirName.StartsWith(mProgfile))
                    {
                        return;
                    }
                    Logger.GetInstance().LogInfo1("mProgfile32=" + mProgfile32);
                    if (mProgfile32.Length > 0 && tmpDirName.StartsWith(mProgfile32))
                    {
                        return;
                    }
                    Logger.GetInstance().LogInfo1("mAlluserprofile=" + mAlluserprofile);
                    if (mAlluserprofile.Length > 0 && tmpDirName.StartsWith(mAlluserprofile))
                    {
                        return;
                    }
                    Logger.GetInstance().LogInfo1("mProgfilesx86=" + mProgfilesx86);
                    if (mProgfilesx86.Length > 0 && tmpDirName.StartsWith(mProgfilesx86))
                    {
                        return;
                    }
                }

                // SYSTEMROOT is refused whatever mAllowProgFiles says.
                Logger.GetInstance().LogInfo1("mSysroot=" + mSysroot);
                if (mSysroot.Length > 0 && tmpDirName.StartsWith(mSysroot))
                {
                    return;
                }

                Logger.GetInstance().LogInfo1("RootHandler::AddRootDir - Resolve");
                // Merge over live roots. With c:\src\app\ kept, c:\src\app\lib\ is covered and
                // ignored, while c:\src\ marks c:\src\app\ removed and is then stored. An equal
                // key returns with nothing changed.
                foreach (KeyValuePair<string, EmakeRoot> pair in mEmakeRoots)
                {
                    // Removed roots are skipped here, so adding one of their paths again
                    // overwrites the removed entry with a live one.
                    if (pair.Value.RootStatus == root_status.removed)
                    {
                        continue;
                    }
                    string tmp = pair.Key;
                    Logger.GetInstance().LogInfo1("RootHandler::AddRootDir - checking " + tmp);
                    if (tmpDirName == tmp)
                    {
                        return;
                    }
                    // Only the shorter string can prefix the longer, so the test direction is
                    // chosen by length. Equal lengths reach the else branch, where no match is
                    // possible because equal keys have already returned.
                    if (tmpDirName.Length > tmp.Length)
                    {
                        Logger.GetInstance().LogInfo1("Does directory start with tmpDirName?");
                        Logger.GetInstance().LogInfo1("Comparing:");
                        Logger.GetInstance().LogInfo1(tmpDirName);
                        Logger.GetInstance().LogInfo1(tmp);
                        if (tmpDirName.Substring(0, tmp.Length) == tmp)
                        {
                            Logger.GetInstance().LogInfo1("RootHandler::AddRootDir - Ignoring: Already covered by " + tmp);
                            return;
                        }
                    }
                    else
                    {
                        if (tmp.Substring(0, tmpDirName.Length) == tmpDirName)
                        {
                            // the new one intersects with an existing one
                            pair.Value.RootStatus = root_status.removed;
                            Logger.GetInstance().LogInfo1("RootHandler::AddRootDir - Removing " + tmp);
                        }
                    }
                }
                if (directory.Trim().Length == 0)
                {
                    return;
                }
                Logger.GetInstance().LogInfo1("RootHandler::AddRootDir - Adding " + directory);
                Logger.GetInstance().LogWarning("ADDING: key = '" + tmpDirName + "'='" + directory + "'");
                mAddedRoots = true;
                // Stored under the normalized key. Covered roots are not deleted from the map;
                // they stay there flagged as removed.
                mEmakeRoots[tmpDirName] = new EmakeRoot(from + (created ? "" : " was " + original_directory), directory, status);
            }
            catch (System.Exception e)
            {
                // cwd and dir in the message hold the expanded values when expansion finished
                // before the failure.
                Logger.GetInstance().LogError("Warning: Unable to add emake root " + cwd + "\\" + dir + " (" + e.Message + ")");
            }
        }
    }
}
