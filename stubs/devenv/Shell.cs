// Stands in for Visual Studio's start-up and shut-down (devenv.exe [<solution>.sln] [/Command <name>]):
// it reads the .AddIn registration, loads the add-in, connects it, opens the solution, runs the command,
// and on closing raises the solution and shutdown events and disconnects the add-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using EnvDTE;
using Extensibility;
using Microsoft.VisualStudio.CommandBars;
using Microsoft.Win32;

namespace DevEnv
{
    /// <summary>
    /// Runs the host. It builds the automation objects as proxies and shows the main form. Once the
    /// form is shown, it connects the add-ins, opens the solution and runs any /Command; closing
    /// the form runs the shutdown sequence. Unlike devenv.exe, it finds add-ins only through .AddIn
    /// files in the DEVENV_ADDINS folders or its own folder.
    /// </summary>
    public static class Shell
    {
        public static IDte Dte;
        public static SolutionImpl Sln;
        public static BuildImpl Build;
        public static DebuggerImpl Dbg;
        public static EventsImpl Evts;
        public static CommandsImpl Cmds;
        public static BarsImpl Bars;
        public static WindowsImpl Wins;
        public static OutputImpl Out;
        public static DocsImpl Docs;
        public static PropsImpl Props = new PropsImpl();
        public static ItemOperations ItemOps;
        public static MainForm Form;
        public static string CommandLine = "";
        public static int Version;
        static readonly List<string> addinDirs = new List<string>();
        static readonly List<(IDTExtensibility2 obj, AddInImpl info)> addins = new List<(IDTExtensibility2, AddInImpl)>();

        public static void Changed() => Version++;

        public static void Report(string what, Exception e)
        {
            string msg = what + ": " + (e is TargetInvocationException t ? t.InnerException : e);
            Console.Error.WriteLine(msg);
            try { Out?.Pane("General").OutputString(msg + "\r\n"); } catch { }
        }

        [STAThread]
        public static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            // The variables every Windows process inherits and the add-in reads (left alone when set).
            string home = Win.Path(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            foreach (var (name, value) in new[] { ("USERPROFILE", home), ("TMP", @"\tmp"), ("TEMP", @"\tmp"), ("ALLUSERSPROFILE", @"\ProgramData"),
                ("PROGRAMFILES", @"\Program Files"), ("PROGRAMFILES(x86)", @"\Program Files (x86)"), ("PROGRAMW6432", @"\Program Files"), ("SYSTEMROOT", @"\Windows") })
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name))) Environment.SetEnvironmentVariable(name, value);
            // Like Visual Studio's probing for add-ins: an assembly asked for by name (a resource reader,
            // a dependency) comes from what is loaded already or from a loaded add-in's folder.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string name = new AssemblyName(e.Name).Name;
                var hit = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
                if (hit != null) return hit;
                foreach (var d in addinDirs)
                    if (File.Exists(Path.Combine(d, name + ".dll"))) return Assembly.LoadFrom(Path.Combine(d, name + ".dll"));
                return null;
            };
            CommandLine = string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
            string sln = null, command = null;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // Of devenv's switches, only /Command (or -command) is acted on. A switch such as
                // /build or /rebuild is read and then ignored, where devenv.exe would act on it,
                // and any later plain argument after the first is ignored as well.
                if ((a.StartsWith("/") || a.StartsWith("-")) && a.Length > 1 && !a.Contains('\\') && !a.Substring(1).Contains('/'))
                {
                    if (a.Substring(1).Equals("command", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) command = args[++i];
                }
                else if (sln == null) sln = a;
            }

            Dte = Px.Make<IDte>(new DteImpl());
            Sln = new SolutionImpl(); Px.Make<ISolution>(Sln);
            Build = new BuildImpl(); Px.Make<ISolutionBuild>(Build);
            Dbg = new DebuggerImpl(); Px.Make<IDebugger>(Dbg);
            Evts = new EventsImpl(); Px.Make<IEvents>(Evts);
            Cmds = new CommandsImpl(); Px.Make<ICommands>(Cmds);
            Bars = new BarsImpl(); Px.Make<IBars>(Bars);
            Wins = new WindowsImpl(); Px.Make<IWindows>(Wins);
            Out = new OutputImpl(); Px.Make<OutputWindow>(Out);
            Docs = new DocsImpl(); Px.Make<Documents>(Docs);
            ItemOps = Px.Make<ItemOperations>(new ItemOpsImpl());
            HostCommands();

            Form = new MainForm();
            Px.Ui = Form;
            var h = Form.Handle;
            Out.Pane("Build");
            Form.Shown += (s, e) => Form.BeginInvoke(new Action(() => Start(sln, command)));
            var gone = new Timer { Interval = 1000 };
            gone.Tick += (s, e) => WaitOnGoneChildren();
            gone.Start();
            Form.FormClosing += (s, e) => { if (!e.Cancel) e.Cancel = !Stop(); };
            Application.Run(Form);
            return 0;
        }

        /// <summary>Connects the add-ins, then opens the solution and runs the /Command.</summary>
        static void Start(string sln, string command)
        {
            foreach (var file in AddInFiles())
            {
                try { Connect(file); }
                catch (Exception e) { Report("Loading add-in " + file, e); }
            }
            Evts.DTEEv.Raise("OnStartupComplete");
            Form.RefreshUi(true);
            if (sln != null)
            {
                try { Sln.Open(Win.Path(Path.GetFullPath(Win.Local(sln)))); }
                catch (Exception e) { Report("Opening " + sln, e); MessageBox.Show(Form, "Cannot open " + sln + ":\n" + e.Message, "Microsoft Visual Studio"); }
            }
            if (command != null) Form.Run(command, "");
        }

        /// <summary>The .AddIn files: in the folders of DEVENV_ADDINS (';'-separated), else beside devenv.exe.</summary>
        static IEnumerable<string> AddInFiles()
        {
            var env = Environment.GetEnvironmentVariable("DEVENV_ADDINS");
            var dirs = string.IsNullOrEmpty(env) ? new[] { AppDomain.CurrentDomain.BaseDirectory } : env.Split(';').Where(d => d.Trim().Length > 0);
            foreach (var d in dirs)
            {
                var local = Win.Local(d.Trim());
                if (Directory.Exists(local))
                    foreach (var f in Directory.GetFiles(local, "*.AddIn").OrderBy(f => f)) yield return f;
            }
        }

        static string Field(XElement addin, string name) => addin.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();

        static void Connect(string file)
        {
            var addin = XDocument.Load(file).Descendants().First(e => e.Name.LocalName == "Addin");
            string asmPath = Field(addin, "Assembly"), cls = Field(addin, "FullClassName");
            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            string full = Path.IsPathRooted(Win.Local(asmPath)) ? Win.Local(asmPath) : Path.Combine(dir, Win.Local(asmPath));
            addinDirs.Add(dir);
            addinDirs.Add(Path.GetDirectoryName(full));
            var asm = Assembly.LoadFrom(full);
            var obj = (IDTExtensibility2)asm.CreateInstance(cls, false) ?? throw new TypeLoadException(cls + " not found in " + full);
            var info = new AddInImpl
            {
                ProgID = cls, Name = Field(addin, "FriendlyName") ?? cls, Description = Field(addin, "Description") ?? "",
                Guid = new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(cls))).ToString("B").ToUpperInvariant(),
                SatelliteDllPath = dir + Path.DirectorySeparatorChar, Object = obj, Connected = true,
            };
            var addInObj = Px.Make<AddIn>(info);
            addins.Add((obj, info));
            Array custom = new object[0];
            // UISetup once, the first time this add-in is seen, when its CommandPreload asks for it; it ends with
            // OnDisconnection(ext_dm_UISetupComplete) before the add-in is connected for the session.
            if (Field(addin, "CommandPreload") == "1")
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\VisualStudio\12.0\PreloadAddinState"))
                {
                    if (key.GetValue(cls) == null)
                    {
                        try { obj.OnConnection(Dte, ext_ConnectMode.ext_cm_UISetup, addInObj, ref custom); }
                        catch (Exception e) { Report(cls + ".OnConnection(ext_cm_UISetup)", e); }
                        try { obj.OnDisconnection(ext_DisconnectMode.ext_dm_UISetupComplete, ref custom); }
                        catch (Exception e) { Report(cls + ".OnDisconnection(ext_dm_UISetupComplete)", e); }
                        key.SetValue(cls, 1, RegistryValueKind.DWord);
                    }
                }
            }
            obj.OnConnection(Dte, ext_ConnectMode.ext_cm_Startup, addInObj, ref custom);
            try { obj.OnStartupComplete(ref custom); }
            catch (Exception e) { Report(cls + ".OnStartupComplete", e); }
        }

        static HashSet<int> children = new HashSet<int>();

        /// <summary>Mono marks a child process exited only once something waits on it; till then
        /// Process.GetProcessById still finds it, where Windows does not. Waits on each child that has gone.</summary>
        static void WaitOnGoneChildren()
        {
            var now = new HashSet<int>();
            try
            {
                foreach (var t in Directory.GetDirectories("/proc/self/task"))
                    foreach (var pid in File.ReadAllText(t + "/children").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) now.Add(int.Parse(pid));
            }
            catch (IOException) { return; }
            foreach (int pid in children.Except(now))
                try { using (var p = System.Diagnostics.Process.GetProcessById(pid)) p.WaitForExit(0); } catch (Exception) { }
            children = now;
        }

        static bool stopped;

        /// <summary>Closing: QueryCloseSolution (may cancel), AfterClosing, OnBeginShutdown, OnDisconnection.</summary>
        static bool Stop()
        {
            if (stopped) return true;
            if (Environment.GetEnvironmentVariable("DEVENV_DUMP") is string dump) Form.Dump(dump);
            if (Sln.IsOpen) { Sln.Close(false); if (Sln.IsOpen) return false; }
            stopped = true;
            Evts.DTEEv.Raise("OnBeginShutdown");
            Array custom = new object[0];
            foreach (var (obj, info) in addins)
            {
                try { obj.OnBeginShutdown(ref custom); } catch (Exception e) { Report(info.ProgID + ".OnBeginShutdown", e); }
                try { obj.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom); } catch (Exception e) { Report(info.ProgID + ".OnDisconnection", e); }
                info.Connected = false;
            }
            return true;
        }

        /// <summary>The host's own commands and the bars that show them.</summary>
        static void HostCommands()
        {
            const string std = "{5EFC7975-14BC-11CF-9B2B-00AA00573819}";
            Func<bool> open = () => Sln.IsOpen;
            Func<bool> idle = () => Sln.IsOpen && Build.BuildState != vsBuildState.vsBuildStateInProgress;
            var openSln = Cmds.AddHost("File.OpenSolution", a => Form.OpenSolutionDialog(a), std, 218); // VSStd97 command IDs: the add-in tells build commands by them
            var close = Cmds.AddHost("File.CloseSolution", a => Sln.Close(false), std, 219); close.CanRun = open;
            var saveAll = Cmds.AddHost("File.SaveAll", a => { Docs.SaveAll(); Sln.Saved = true; });
            var exit = Cmds.AddHost("File.Exit", a => Form.BeginInvoke(new Action(Form.Close)));
            var build = Cmds.AddHost("Build.BuildSolution", a => Build.Run(vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionBuild, null), std, 882); build.CanRun = idle;
            var rebuild = Cmds.AddHost("Build.RebuildSolution", a => Build.Run(vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionRebuildAll, null), std, 883); rebuild.CanRun = idle;
            var clean = Cmds.AddHost("Build.CleanSolution", a => Build.Run(vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionClean, null), std, 885); clean.CanRun = idle;
            Func<vsBuildAction, Action<string>> sel = act => a => Build.Run(vsBuildScope.vsBuildScopeProject, act, Form.SelectedProjects().Select(p => p.Unique).ToArray());
            var buildSel = Cmds.AddHost("Build.BuildSelection", sel(vsBuildAction.vsBuildActionBuild), std, 886); buildSel.CanRun = idle;
            var rebuildSel = Cmds.AddHost("Build.RebuildSelection", sel(vsBuildAction.vsBuildActionRebuildAll), std, 887); rebuildSel.CanRun = idle;
            var cleanSel = Cmds.AddHost("Build.CleanSelection", sel(vsBuildAction.vsBuildActionClean), std, 889); cleanSel.CanRun = idle;
            var cancel = Cmds.AddHost("Build.Cancel", a => Build.CancelRequested = true, std, 890);
            // F5 is the only key binding the host gives its commands; Visual Studio binds many
            // more.
            var start = Cmds.AddHost("Debug.Start", a => Dbg.Start(), std, 295); start.Bindings = "Global::F5"; start.CanRun = () => Sln.IsOpen && Dbg.CurrentMode != dbgDebugMode.dbgRunMode;
            var brk = Cmds.AddHost("Debug.Break", a => Dbg.Break(false)); brk.CanRun = () => Dbg.CurrentMode == dbgDebugMode.dbgRunMode;
            var stop = Cmds.AddHost("Debug.StopDebugging", a => Dbg.Stop(false)); stop.CanRun = () => Dbg.CurrentMode != dbgDebugMode.dbgDesignMode;
            var output = Cmds.AddHost("View.Output", a => Form.ShowWindow(Form.OutputWindow));
            var errors = Cmds.AddHost("View.ErrorList", a => Form.ShowWindow(Form.ErrorWindow));
            var cmdwin = Cmds.AddHost("View.CommandWindow", a => Form.ShowWindow(Form.CommandWindow));
            var about = Cmds.AddHost("Help.About", a => MessageBox.Show(Form, "A stand-in of Visual Studio 2013 (version 12.0) that hosts one add-in.", "About"));

            var menu = Bars.New("MenuBar", MsoBarType.msoBarTypeMenuBar);
            var file = menu.Popup("&File").Sub;
            file.Add("&Open Solution...", openSln); file.Add("&Close Solution", close); file.Add("Save A&ll", saveAll, true); file.Add("E&xit", exit, true);
            // The Edit, Project and Window menus get no host commands here, unlike Visual
            // Studio's, which are full.
            menu.Popup("&Edit");
            var view = menu.Popup("&View").Sub;
            view.Add("&Output", output); view.Add("E&rror List", errors); view.Add("Co&mmand Window", cmdwin);
            menu.Popup("&Project");
            var b = menu.Popup("&Build").Sub;
            b.Add("&Build Solution", build); b.Add("&Rebuild Solution", rebuild); b.Add("&Clean Solution", clean); b.Add("Cancel", cancel, true);
            var d = menu.Popup("&Debug").Sub;
            d.Add("&Start Debugging", start); d.Add("Break All", brk); d.Add("Stop D&ebugging", stop);
            menu.Popup("&Tools").Sub.Add("&Options...", Cmds.AddHost("Tools.Options", a => Props.Show()));
            menu.Popup("&Window");
            menu.Popup("&Help").Sub.Add("&About", about);

            var tb = Bars.New("Standard", MsoBarType.msoBarTypeNormal);
            tb.Add("Open", openSln); tb.Add("Save All", saveAll); tb.Add("Start", start, true);
            var bt = Bars.New("Build", MsoBarType.msoBarTypeNormal);
            bt.Visible = false;
            bt.Add("Build Solution", build); bt.Add("Cancel", cancel);

            // These context menus hold only the build and close commands below, far fewer than
            // Visual Studio's Solution, Project and Item menus.
            var s = Bars.New("Solution", MsoBarType.msoBarTypePopup);
            s.Add("Build Solution", build); s.Add("Rebuild Solution", rebuild); s.Add("Clean Solution", clean); s.Add("Close Solution", close, true);
            var p = Bars.New("Project", MsoBarType.msoBarTypePopup);
            p.Add("Build", buildSel); p.Add("Rebuild", rebuildSel); p.Add("Clean", cleanSel);
            var m = Bars.New("Cross Project Multi Project", MsoBarType.msoBarTypePopup);
            m.Add("Build Selection", buildSel); m.Add("Rebuild Selection", rebuildSel); m.Add("Clean Selection", cleanSel);
            Bars.New("Item", MsoBarType.msoBarTypePopup).Add("Open", Cmds.AddHost("File.OpenSelected", a => Form.OpenSelected()));
        }
    }
}
