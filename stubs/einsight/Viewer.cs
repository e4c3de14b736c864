// Stands in for the Insight viewer (einsight.exe): a plain window that shows the annotation file
// given as argv[0] (root attributes, then each element with its attributes) and serves DDE service
// "TclEval", topic "EvneFen<pid>", applying and listing each command the add-in sends. Unknown
// commands are refused. EINSIGHT_LOG, when set, names a file that gets "Start <file>" and then one
// line per applied command.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using NDde.Server;

namespace EInsight
{
    class Viewer : Form
    {
        static readonly ManualResetEvent Ready = new ManualResetEvent(false);
        static Viewer Instance;

        MenuStrip menu = new MenuStrip();
        Label summary = new Label();
        TreeView tree = new TreeView();
        ListBox commands = new ListBox();
        string file, build = "", monitoring = "not monitoring";

        [STAThread]
        static void Main(string[] args)
        {
            // Registered first, so the add-in can connect as soon as the process is up; commands
            // wait for the window below.
            DdeServer server = new DdeServer("TclEval");
            server.Execute += OnExecute;
            server.Register("EvneFen" + Process.GetCurrentProcess().Id);
            try
            {
                string path = args.Length > 0 ? args[0].Trim().Trim('"') : null;
                if (path != null && !File.Exists(path.Replace('\\', '/')))
                    path = Rejoin("/", path)?.Replace('/', '\\') ?? path;
                Log(("Start " + path).Trim());
                Instance = new Viewer(path);
                Application.Run(Instance);
            }
            finally
            {
                server.Dispose();
            }
        }

        // Raised on the server's thread; the acknowledgement goes once this returns, an exception
        // refuses the command.
        static void OnExecute(object sender, DdeExecuteEventArgs e)
        {
            if (!Ready.WaitOne(10000))
                throw new InvalidOperationException("the viewer is not ready");
            string error = null;
            Instance.Invoke((MethodInvoker)delegate
            {
                try { Instance.Apply(e.Command); }
                catch (Exception x) { error = x.Message; }
            });
            if (error != null)
                throw new InvalidOperationException(error);
        }

        Viewer(string path)
        {
            Text = "Insight";
            Width = 700;
            Height = 500;
            tree.Dock = DockStyle.Fill;
            commands.Dock = DockStyle.Bottom;
            commands.Height = 120;
            summary.Dock = DockStyle.Top;
            summary.AutoSize = false;
            summary.Height = 75;
            summary.BorderStyle = BorderStyle.FixedSingle;
            ToolStripMenuItem fileMenu = new ToolStripMenuItem("File");
            fileMenu.DropDownItems.Add("Reload", null, delegate { LoadFile(file); });
            fileMenu.DropDownItems.Add("Exit", null, delegate { Close(); });
            menu.Items.Add(fileMenu);
            Controls.Add(tree);
            Controls.Add(commands);
            Controls.Add(summary);
            Controls.Add(menu);
            MainMenuStrip = menu;
            LoadFile(path);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Ready.Set();
        }

        void Apply(string command)
        {
            int sp = command.IndexOf(' ');
            string name = sp < 0 ? command : command.Substring(0, sp);
            string arg = sp < 0 ? "" : command.Substring(sp + 1).Trim();
            switch (name)
            {
                case "ReloadAndRaise":
                    LoadFile(file);
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    Show();
                    BringToFront();
                    Activate();
                    break;
                case "LoadNewAnnoFile":
                case "ReloadAtCompletion":
                    // The add-in doubles each backslash and quotes a path with spaces.
                    if (arg.Length > 1 && arg[0] == '"' && arg[arg.Length - 1] == '"')
                        arg = arg.Substring(1, arg.Length - 2);
                    LoadFile(arg.Replace("\\\\", "\\"));
                    break;
                case "ResetApplication":
                    LoadFile(null);
                    break;
                case "ZoomToFit":
                    tree.ExpandAll();
                    break;
                case "ShowTopMenus":
                case "HideTopMenus":
                    menu.Visible = name == "ShowTopMenus";
                    break;
                case "ShowSummaryPanel":
                case "HideSummaryPanel":
                    summary.Visible = name == "ShowSummaryPanel";
                    break;
                case "StartMonitoring":
                    string[] hostPort = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (hostPort.Length != 2)
                        throw new ArgumentException("usage: StartMonitoring <host> <port>");
                    monitoring = "monitoring " + hostPort[0] + ":" + hostPort[1];
                    break;
                case "StopMonitoring":
                    monitoring = "not monitoring";
                    break;
                default:
                    throw new ArgumentException("unknown command: " + name);
            }
            UpdateSummary();
            commands.Items.Add(command);
            commands.TopIndex = commands.Items.Count - 1;
            Log(command);
        }

        static void Log(string line)
        {
            string log = Environment.GetEnvironmentVariable("EINSIGHT_LOG");
            if (!string.IsNullOrEmpty(log))
                File.AppendAllText(log, line + Environment.NewLine);
        }

        // Mono splits a started program's arguments as a POSIX shell does, so an unquoted Windows
        // path loses its backslashes (\tmp\x\emake.xml comes as tmpxemake.xml): a file that is not
        // there is looked for as names run together from the root.
        static string Rejoin(string dir, string rest)
        {
            if (rest.Length == 0)
                return File.Exists(dir) ? dir : null;
            try
            {
                foreach (string entry in Directory.GetFileSystemEntries(dir))
                {
                    string name = Path.GetFileName(entry);
                    string hit = rest.StartsWith(name, StringComparison.Ordinal) ? Rejoin(entry, rest.Substring(name.Length)) : null;
                    if (hit != null)
                        return hit;
                }
            }
            catch (Exception)
            {
                // Not a folder, or not readable.
            }
            return null;
        }

        // Shows the file's elements; a missing or unreadable file is said so in the summary.
        void LoadFile(string path)
        {
            file = string.IsNullOrEmpty(path) ? null : path;
            tree.Nodes.Clear();
            Text = "Insight" + (file == null ? "" : " - " + file);
            if (file == null)
                build = "No annotation file.";
            else
            {
                // Paths come in Windows form; MONO_IOMAP=all also maps them, this covers runs without.
                string local = Path.DirectorySeparatorChar == '/' ? file.Replace('\\', '/') : file;
                if (!File.Exists(local))
                    build = "No annotation file: " + file;
                else
                {
                    try
                    {
                        XElement root = XDocument.Load(local).Root;
                        foreach (XElement child in root.Elements())
                            tree.Nodes.Add(Node(child));
                        build = "Build " + ((string)root.Attribute("id") ?? "?") + ": " + file + "\n" +
                            root.Name.LocalName + Attributes(root) + "\n" +
                            root.Descendants().Count(x => x.Name.LocalName == "job") + " job(s)";
                    }
                    catch (Exception x)
                    {
                        build = "Cannot read " + file + ": " + x.Message;
                    }
                }
            }
            UpdateSummary();
        }

        static TreeNode Node(XElement e)
        {
            string text = e.Name.LocalName + Attributes(e);
            if (!e.HasElements && e.Value.Length > 0)
                text += " " + e.Value;
            TreeNode node = new TreeNode(text);
            foreach (XElement child in e.Elements())
                node.Nodes.Add(Node(child));
            return node;
        }

        static string Attributes(XElement e)
        {
            return string.Concat(e.Attributes().Select(a => " " + a.Name.LocalName + "=" + a.Value));
        }

        void UpdateSummary()
        {
            summary.Text = build + "\n" + monitoring;
        }
    }
}
