// Stands in for Visual Studio's DTE root object and what hangs off it: Solution, SolutionBuild,
// Events, Debugger, Properties, SelectedItems, Documents, ItemOperations, the AddIn object, and the
// host's own few commands (File.SaveAll, Build.*, Debug.*).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;

namespace DevEnv
{
    public class DteImpl : Obj
    {
        /// <summary>
        /// A fixed string here, whereas Visual Studio's DTE.Version reports the version of the
        /// running instance.
        /// </summary>
        public string Version => "12.0";
        public string FullName => Win.Path(System.Windows.Forms.Application.ExecutablePath);
        public string CommandLineArguments => Shell.CommandLine;
        public DTE DTE => Shell.Dte;
        public DTE Application => Shell.Dte;
        public Solution Solution => Shell.Sln.P;
        public Commands Commands => Shell.Cmds.P;
        public object CommandBars => Shell.Bars.P;
        public Events Events => Shell.Evts.P;
        public Windows Windows => Shell.Wins.P;
        public Debugger Debugger => (Debugger)Shell.Dbg.Proxy;
        public Window MainWindow => Shell.Wins.Main;
        public Documents Documents => Shell.Docs.P;
        public ItemOperations ItemOperations => Shell.ItemOps;
        public SelectedItems SelectedItems
        {
            get
            {
                var sel = Shell.Form.Selection();
                return Coll.Make(sel.Select(o => (object)Px.Make<SelectedItem>(new SelItem(o))), o => ((SelectedItem)o).Name);
            }
        }
        public Properties get_Properties(string category, string page) => Shell.Props.Page(category, page);
        public void ExecuteCommand(string name, string args) => Shell.Cmds.Execute(name, args);
        public void Quit() => Shell.Form.BeginInvoke(new Action(() => Shell.Form.Close()));

        // The DTE's OLE IServiceProvider: Visual Studio's services as COM pointers.
        public int QueryService(ref Guid service, ref Guid riid, out IntPtr obj) => Services.Query(service, out obj);
    }

    public class SelItem : Obj
    {
        readonly object o;
        public SelItem(object o) { this.o = o; }
        public string Name => o is ProjectImpl p ? p.Name : o is ItemImpl i ? i.Name : System.IO.Path.GetFileNameWithoutExtension(Win.Local(Shell.Sln.FullName));
        public Project Project => (o as ProjectImpl)?.P;
        public ProjectItem ProjectItem => (ProjectItem)(o as ItemImpl)?.Proxy;
        public DTE DTE => Shell.Dte;
    }

    public class SolutionImpl : Obj
    {
        public SolutionModel M;
        public ISolution P => (ISolution)Proxy;
        public bool IsOpen => M != null;
        public string FullName => M?.Path ?? "";
        public bool Saved { get; set; } = true;
        public int Count => M?.Top.Count ?? 0;
        public DTE DTE => Shell.Dte;
        public SolutionBuild SolutionBuild => Shell.Build.P;
        public Projects Projects => ProjectsColl();
        public Projects ProjectsColl() => Coll.Make((M?.Top ?? new List<ProjectImpl>()).Select(p => p.Proxy), o => ((Project)o).Name, P);
        public Project Item(object index) => (Project)((Coll)((Px)(object)ProjectsColl()).Target).Item(index);
        public IEnumerator GetEnumerator() => ProjectsColl().GetEnumerator();
        /// <summary>
        /// Only marks the solution saved and writes no file, unlike Visual Studio's SaveAs, which
        /// writes the solution to the given path.
        /// </summary>
        public void SaveAs(string file) { Saved = true; }

        public void Open(string file)
        {
            if (IsOpen) { Close(false); if (IsOpen) return; }
            M = SolutionModel.Read(file);
            Saved = true;
            Shell.Build.Reset();
            Shell.Form.ShowSolution();
            Shell.Evts.Solution.Raise("Opened");
        }

        /// <summary>
        /// saveFirst is ignored, so nothing is saved before closing, whereas Visual Studio's
        /// Close(true) saves the solution first.
        /// </summary>
        public void Close(bool saveFirst)
        {
            if (!IsOpen) return;
            var a = new object[] { false };
            Shell.Evts.Solution.Raise("QueryCloseSolution", a);
            if ((bool)a[0]) return;
            Shell.Evts.Solution.Raise("BeforeClosing");
            M = null;
            Shell.Docs.Docs.Clear();
            Shell.Form.ShowSolution();
            Shell.Evts.Solution.Raise("AfterClosing");
        }
    }

    public class ConfigImpl : Obj
    {
        public int I = Shell.Build.Active;
        string Full => Shell.Sln.M?.Configs[I] ?? "Debug|Any CPU";
        public string Name => Full.Split('|')[0];
        public string PlatformName => Full.Split('|').Last();
        /// <summary>Each project's configuration in this one (the .sln's ActiveCfg), by the project's unique name.</summary>
        public SolutionContexts SolutionContexts => Coll.Make((Shell.Sln.M?.All ?? new List<ProjectImpl>()).Where(p => !p.IsFolder)
            .Select(p => (object)Px.Make<SolutionContext>(new CtxImpl { ProjectName = p.Unique, Cfg = Shell.Sln.M.ProjectCfg(p, Full) })), o => ((SolutionContext)o).ProjectName, Proxy);
        public DTE DTE => Shell.Dte;
    }

    public class CtxImpl : Obj
    {
        public string ProjectName, Cfg;
        public string ConfigurationName => Cfg.Split('|')[0];
        public string PlatformName => Cfg.Split('|').Last();
        public DTE DTE => Shell.Dte;
    }

    /// <summary>The host's build: raises BuildEvents and moves BuildState; it compiles nothing.</summary>
    public class BuildImpl : Obj
    {
        public ISolutionBuild P => (ISolutionBuild)Proxy;
        public int Active;
        public vsBuildState BuildState { get; private set; } = vsBuildState.vsBuildStateNotStarted;
        public int LastBuildInfo { get; private set; }
        public bool CancelRequested;
        public object startup;
        public DTE DTE => Shell.Dte;
        public SolutionConfiguration ActiveConfiguration => Px.Make<SolutionConfiguration2>(new ConfigImpl());
        public SolutionConfigurations SolutionConfigurations => Coll.Make((Shell.Sln.M?.Configs ?? new List<string>())
            .Select((c, i) => (object)Px.Make<SolutionConfiguration2>(new ConfigImpl { I = i })), o => ((SolutionConfiguration)o).Name, P);
        public object StartupProjects
        {
            get => startup ?? Shell.Sln.M?.All.Where(p => !p.IsFolder).Select(p => (object)p.Unique).Take(1).ToArray();
            set => startup = value is string s ? new object[] { s } : value;
        }
        public void Reset() { startup = null; Active = 0; BuildState = vsBuildState.vsBuildStateNotStarted; }

        /// <summary>
        /// wait is ignored and the build always runs to its end before returning, whereas Visual
        /// Studio returns at once when wait is false.
        /// </summary>
        public void Build(bool wait) => Run(vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionBuild, null);
        public void Clean(bool wait) => Run(vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionClean, null);

        public void Run(vsBuildScope scope, vsBuildAction action, string[] only)
        {
            if (!Shell.Sln.IsOpen || BuildState == vsBuildState.vsBuildStateInProgress) return;
            var pane = Shell.Out.Pane("Build");
            pane.Clear();
            Shell.Out.Show(pane);
            CancelRequested = false;
            BuildState = vsBuildState.vsBuildStateInProgress;
            Shell.Evts.Build.Raise("OnBuildBegin", scope, action);
            string verb = action == vsBuildAction.vsBuildActionClean ? "Clean" : action == vsBuildAction.vsBuildActionRebuildAll ? "Rebuild All" : "Build";
            var projects = Shell.Sln.M.All.Where(p => !p.IsFolder && (only == null || only.Contains(p.Unique))).ToList();
            int n = 0;
            foreach (var p in projects)
            {
                if (CancelRequested) break;
                string cfg = Shell.Sln.M.Configs[Active];
                Shell.Evts.Build.Raise("OnBuildProjConfigBegin", p.Unique, cfg.Split('|')[0], cfg.Split('|').Last(), cfg);
                pane.OutputString(string.Format("{0}>------ {1} started: Project: {2}, Configuration: {3} ------\r\n", ++n, verb, p.Name, cfg.Replace("|", " ")));
                // Every project is reported as built successfully, and the summary counts none
                // failed or up to date whatever the project's state; Visual Studio passes the real
                // outcome.
                Shell.Evts.Build.Raise("OnBuildProjConfigDone", p.Unique, cfg.Split('|')[0], cfg.Split('|').Last(), cfg, true);
            }
            if (CancelRequested) pane.OutputString("Build has been canceled.\r\n");
            else pane.OutputString(string.Format("========== {0}: {1} succeeded, 0 failed, 0 up-to-date, 0 skipped ==========\r\n", verb, n));
            // Always 0 here, whereas in Visual Studio LastBuildInfo counts the projects that
            // failed in the last build.
            LastBuildInfo = 0;
            BuildState = vsBuildState.vsBuildStateDone;
            Shell.Evts.Build.Raise("OnBuildDone", scope, action);
        }
    }

    public class DebuggerImpl : Obj
    {
        public dbgDebugMode CurrentMode { get; private set; } = dbgDebugMode.dbgDesignMode;
        public DTE DTE => Shell.Dte;
        public void Stop(bool wait) => Enter(dbgDebugMode.dbgDesignMode, dbgEventReason.dbgEventReasonStopDebugging);
        /// <summary>
        /// Starts no process and ignores wait; it only switches the mode and raises OnEnterRunMode,
        /// where Visual Studio launches or resumes the program being debugged.
        /// </summary>
        public void Go(bool wait) => Enter(dbgDebugMode.dbgRunMode, dbgEventReason.dbgEventReasonGo);
        public void Break(bool wait) => Enter(dbgDebugMode.dbgBreakMode, dbgEventReason.dbgEventReasonUserBreak);

        /// <summary>Debug.Start: in break mode continues; else builds the startup project first when it is out of
        /// date and OnRunWhenOutOfDate says so (1 always, 4 prompt; 2 never), then runs. No process is started.</summary>
        public void Start()
        {
            var p = CurrentMode != dbgDebugMode.dbgDesignMode ? null : Shell.Sln.M.All.FirstOrDefault(x => x.Unique == (Shell.Build.StartupProjects as Array)?.Cast<object>().FirstOrDefault() as string);
            if (p != null && !Services.UpToDate(p))
            {
                int when = Convert.ToInt32(Shell.Props.Page("Environment", "ProjectsAndSolution").Item("OnRunWhenOutOfDate").Value);
                var r = when == 2 ? DialogResult.No : when != 4 ? DialogResult.Yes
                    : MessageBox.Show(Shell.Form, "This project is out of date:\n" + p.Name + "\n\nWould you like to build it?", "Microsoft Visual Studio", MessageBoxButtons.YesNoCancel);
                if (r == DialogResult.Cancel) return;
                if (r == DialogResult.Yes) Shell.Build.Run(vsBuildScope.vsBuildScopeProject, vsBuildAction.vsBuildActionBuild, new[] { p.Unique });
            }
            if (p != null) Shell.Out.Pane("Debug").OutputString("Debugging " + p.Name + ": " + (Win.Path(Services.Output(p)) ?? "never built") + "\r\n");
            Go(false);
        }

        public void Enter(dbgDebugMode mode, dbgEventReason why)
        {
            if (mode == CurrentMode) return;
            CurrentMode = mode;
            Shell.Form.Text = Shell.Form.Title();
            var e = Shell.Evts.Debugger;
            if (mode == dbgDebugMode.dbgRunMode) e.Raise("OnEnterRunMode", why);
            else if (mode == dbgDebugMode.dbgDesignMode) e.Raise("OnEnterDesignMode", why);
            else e.Raise("OnEnterBreakMode", why, dbgExecutionAction.dbgExecutionActionDefault);
        }
    }

    /// <summary>DTE.Events: one object per event source, whose add_/remove_ keep the delegates the host raises.</summary>
    public class EventsImpl : Obj
    {
        public IEvents P => (IEvents)Proxy;
        public Obj DTEEv = new Obj(), Build = new Obj(), Solution = new Obj(), Selection = new Obj(), Debugger = new Obj();
        public List<KeyValuePair<string, Obj>> Command = new List<KeyValuePair<string, Obj>>();
        public EventsImpl()
        {
            Px.Make<DTEEvents>(DTEEv); Px.Make<BuildEvents>(Build); Px.Make<SolutionEvents>(Solution);
            Px.Make<SelectionEvents>(Selection); Px.Make<DebuggerEvents>(Debugger);
        }
        public DTEEvents DTEEvents => (DTEEvents)DTEEv.Proxy;
        public BuildEvents BuildEvents => (BuildEvents)Build.Proxy;
        public SolutionEvents SolutionEvents => (SolutionEvents)Solution.Proxy;
        public SelectionEvents SelectionEvents => (SelectionEvents)Selection.Proxy;
        public DebuggerEvents DebuggerEvents => (DebuggerEvents)Debugger.Proxy;
        public CommandEvents get_CommandEvents(string guid, int id)
        {
            var o = new Obj();
            bool all = string.IsNullOrEmpty(guid) || new Guid(guid) == Guid.Empty;
            Command.Add(new KeyValuePair<string, Obj>(all ? "" : new Guid(guid).ToString("B").ToUpperInvariant() + ":" + id, o));
            return Px.Make<CommandEvents>(o);
        }

        /// <summary>CommandEvents for one command: BeforeExecute may set CancelDefault.</summary>
        public IEnumerable<Obj> For(CommandImpl c) =>
            Command.Where(k => k.Key == "" || k.Key == new Guid(c.Guid).ToString("B").ToUpperInvariant() + ":" + c.ID).Select(k => k.Value).ToList();
    }

    /// <summary>Tools/Options pages the add-in reads: Environment/ProjectsAndSolution at Visual Studio's defaults.</summary>
    public class PropsImpl
    {
        readonly Dictionary<string, Dictionary<string, object>> pages = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Environment\\ProjectsAndSolution"] = new Dictionary<string, object>
            {
                ["OnRunWhenOutOfDate"] = 4,          // prompt to build
                ["ShowTaskListAfterBuild"] = true,
                ["MSBuildOutputVerbosity"] = 1,      // minimal
                ["ShowOutputWindowBeforeBuild"] = true,
                ["OnRunOrPreviewAction"] = 1,
            },
        };

        public Properties Page(string cat, string page)
        {
            Dictionary<string, object> d;
            if (!pages.TryGetValue(cat + "\\" + page, out d))
                throw new ArgumentException("The property page " + cat + ", " + page + " is not in this Visual Studio stand-in");
            return Coll.Make(d.Keys.Select(k => (object)Px.Make<Property>(new PropImpl { D = d, Name = k })), o => ((Property)o).Name);
        }

        /// <summary>Tools > Options: Projects and Solutions, Build and Run, "On Run, when projects are out of date".</summary>
        public void Show()
        {
            var d = pages["Environment\\ProjectsAndSolution"];
            int[] values = { 1, 2, 4 };
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 12, Top = 32, Width = 270 };
            box.Items.AddRange(new object[] { "Always build", "Never build", "Prompt to build" });
            box.SelectedIndex = Math.Max(0, Array.IndexOf(values, Convert.ToInt32(d["OnRunWhenOutOfDate"])));
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 120, Top = 70 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 205, Top = 70 };
            var f = new Form { Text = "Options", ClientSize = new System.Drawing.Size(295, 105), FormBorderStyle = FormBorderStyle.FixedDialog, AcceptButton = ok, CancelButton = cancel, StartPosition = FormStartPosition.CenterParent };
            f.Controls.Add(new Label { Text = "On Run, when projects are out of date:", Left = 12, Top = 10, AutoSize = true });
            f.Controls.AddRange(new Control[] { box, ok, cancel });
            if (f.ShowDialog(Shell.Form) == DialogResult.OK) d["OnRunWhenOutOfDate"] = values[box.SelectedIndex];
        }
    }

    public class PropImpl : Obj
    {
        public Dictionary<string, object> D;
        public string Name { get; set; }
        public object get_Value() => D[Name];
        public void set_Value(object v) => D[Name] = v is Enum ? Convert.ToInt32(v) : v;
        public void let_Value(object v) => set_Value(v);
        public DTE DTE => Shell.Dte;
    }

    public class DocImpl : Obj
    {
        public string FullName { get; set; }
        public string Name => FullName.Substring(FullName.LastIndexOf('\\') + 1);
        public bool Saved { get; set; } = true;
        public DTE DTE => Shell.Dte;
        /// <summary>
        /// Writes nothing to disk and ignores f, unlike Visual Studio's Document.Save, which writes
        /// the document, to f when one is given.
        /// </summary>
        public vsSaveStatus Save(string f) { Saved = true; return vsSaveStatus.vsSaveSucceeded; }
    }

    public class DocsImpl : Obj
    {
        public List<DocImpl> Docs = new List<DocImpl>();
        public Documents P => (Documents)Proxy;
        public int Count => Docs.Count;
        public DTE DTE => Shell.Dte;
        public IEnumerator GetEnumerator() => Docs.Select(d => d.Proxy).ToList().GetEnumerator();
        /// <summary>
        /// Only marks each document saved and writes no file, unlike Visual Studio's
        /// Documents.SaveAll.
        /// </summary>
        public void SaveAll() { foreach (var d in Docs) d.Saved = true; }
        public DocImpl Get(string path)
        {
            var d = Docs.FirstOrDefault(x => string.Equals(x.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (d == null) { d = new DocImpl { FullName = path }; Px.Make<Document>(d); Docs.Add(d); }
            return d;
        }
    }

    public class ItemOpsImpl : Obj
    {
        public DTE DTE => Shell.Dte;
        public Window Navigate(string url, vsNavigateOptions o)
        {
            // The URL is handed to the operating system and null is returned, whereas Visual
            // Studio returns a Window for the page it shows.
            try { System.Diagnostics.Process.Start(url); }
            catch (Exception e) { Shell.Out.Pane("General").OutputString("Navigate " + url + ": " + e.Message + "\r\n"); }
            return null;
        }
    }

    /// <summary>The AddIn object handed to OnConnection (its ProgID names the add-in's commands).</summary>
    public class AddInImpl : Obj
    {
        public string ProgID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Guid { get; set; }
        public string SatelliteDllPath { get; set; }
        public bool Connected { get; set; }
        public object Object { get; set; }
        public DTE DTE => Shell.Dte;
    }
}
