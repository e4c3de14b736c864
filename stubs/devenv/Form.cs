// Stands in for Visual Studio's main window: menu bar and toolbars drawn from its CommandBars, Solution
// Explorer (its selection is DTE.SelectedItems), Output window, Error List, Command Window, tool windows
// and simple text windows for documents.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualStudio.CommandBars;

namespace DevEnv
{
    public class MainForm : Form
    {
        readonly MenuStrip menu = new MenuStrip();
        readonly Panel content = new Panel { Dock = DockStyle.Fill };
        readonly Panel topBars = new Panel { Dock = DockStyle.Top, Height = 0 }, bottomBars = new Panel { Dock = DockStyle.Bottom, Height = 0 },
            leftBars = new Panel { Dock = DockStyle.Left, Width = 0 }, rightBars = new Panel { Dock = DockStyle.Right, Width = 0 };
        readonly TreeView tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, FullRowSelect = true };
        readonly HashSet<TreeNode> selected = new HashSet<TreeNode>();
        readonly TabControl docs = new TabControl { Dock = DockStyle.Fill };
        readonly TabControl tools = new TabControl { Dock = DockStyle.Fill };
        readonly ComboBox paneBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        readonly TextBox outText = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9) };
        readonly ListView errors = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill };
        readonly TextBox cmdLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        readonly TextBox cmdInput = new TextBox { Dock = DockStyle.Bottom };
        readonly Dictionary<WindowImpl, TabPage> pages = new Dictionary<WindowImpl, TabPage>();
        readonly Timer idle = new Timer { Interval = 1000 }, outTimer = new Timer { Interval = 200 };
        int shown;                              // characters of the active pane in outText
        public WindowImpl OutputWindow, ErrorWindow, CommandWindow, ExplorerWindow;
        int drawn = -1;
        bool selecting;

        public MainForm()
        {
            Text = Title();
            Size = new Size(1280, 960);
            StartPosition = FormStartPosition.Manual;
            Location = Point.Empty;
            var left = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 280 };
            var right = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 420 };
            var explorer = new Panel { Dock = DockStyle.Fill };
            explorer.Controls.Add(tree);
            explorer.Controls.Add(new Label { Text = "Solution Explorer", Dock = DockStyle.Top, Height = 18 });
            left.Panel1.Controls.Add(explorer);
            left.Panel2.Controls.Add(right);
            right.Panel1.Controls.Add(docs);
            right.Panel2.Controls.Add(tools);
            content.Controls.Add(left);
            Controls.Add(content);
            Controls.Add(leftBars); Controls.Add(rightBars); Controls.Add(bottomBars); Controls.Add(topBars);
            Controls.Add(menu);
            Resize += (s, e) => LayoutBars();
            Load += (s, e) => { left.SplitterDistance = 260; right.SplitterDistance = Math.Max(100, right.Height - 260); };
            MainMenuStrip = menu;

            // Output window: a pane chooser over the pane's text.
            var outPanel = new Panel { Dock = DockStyle.Fill };
            var outBar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            outBar.Items.Add(new ToolStripLabel("Show output from:"));
            outBar.Items.Add(new ToolStripControlHost(paneBox));
            outBar.Items.Add(new ToolStripButton("Clear", null, (s, e) => Shell.Out.Active?.Clear()));
            paneBox.SelectedIndexChanged += (s, e) => { var p = Shell.Out.Panes.ElementAtOrDefault(paneBox.SelectedIndex); if (p != null && p != Shell.Out.Active) Shell.Out.Show(p); };
            outPanel.Controls.Add(outText);
            outPanel.Controls.Add(outBar);
            OutputWindow = Shell.Wins.Add("Output", EnvDTE.Constants.vsWindowKindOutput, outPanel, Shell.Out.Proxy);

            foreach (var c in new[] { ("", 60), ("Description", 500), ("File", 250), ("Line", 50), ("Column", 60) }) errors.Columns.Add(c.Item1, c.Item2);
            errors.DoubleClick += (s, e) =>
            {
                var item = errors.SelectedItems.Count == 1 ? errors.SelectedItems[0].Tag as Microsoft.VisualStudio.Shell.Interop.IVsTaskItem : null;
                try { item?.NavigateTo(); } catch (Exception ex) { Shell.Report("NavigateTo", ex); }
            };
            ErrorWindow = Shell.Wins.Add("Error List", "{D78612C7-9962-4B83-95D9-268046DAD23A}", errors, null);

            // Command Window: type a command name (and its arguments) as in Visual Studio's.
            var cmdPanel = new Panel { Dock = DockStyle.Fill };
            cmdPanel.Controls.Add(cmdLog);
            cmdPanel.Controls.Add(cmdInput);
            cmdInput.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                string line = cmdInput.Text.Trim();
                cmdInput.Text = "";
                if (line.StartsWith(">")) line = line.Substring(1).Trim();
                if (line.Length == 0) return;
                cmdLog.AppendText(">" + line + "\r\n");
                int sp = line.IndexOf(' ');
                try { Shell.Cmds.Execute(sp < 0 ? line : line.Substring(0, sp), sp < 0 ? "" : line.Substring(sp + 1)); }
                catch (Exception ex) { cmdLog.AppendText((ex.InnerException ?? ex).Message + "\r\n"); }
            };
            CommandWindow = Shell.Wins.Add("Command Window", EnvDTE.Constants.vsWindowKindCommandWindow, cmdPanel, null);
            ExplorerWindow = Shell.Wins.Add("Solution Explorer", EnvDTE.Constants.vsWindowKindSolutionExplorer, null, null);
            Shell.Wins.Main = (EnvDTE.Window)Shell.Wins.Add("Microsoft Visual Studio", EnvDTE.Constants.vsWindowKindMainWindow, null, null).Proxy;
            ShowWindow(OutputWindow); ShowWindow(ErrorWindow); ShowWindow(CommandWindow);
            tools.SelectedIndex = 0;

            tree.NodeMouseClick += TreeClick;
            tree.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) OpenSelected(); };
            tree.NodeMouseDoubleClick += (s, e) => { if (e.Node.Tag is ItemImpl) OpenSelected(); };
            tree.AfterSelect += (s, e) => { if (!selecting && e.Action == TreeViewAction.ByKeyboard) Select(e.Node, false); };
            idle.Tick += (s, e) => RefreshUi(false);
            idle.Start();
            outTimer.Tick += (s, e) => FlushPane();
            outTimer.Start();
        }

        public string Title() => (Shell.Sln?.IsOpen == true ? Path.GetFileNameWithoutExtension(Win.Local(Shell.Sln.FullName)) + " - " : "") + "Microsoft Visual Studio"
            + (Shell.Dbg != null && Shell.Dbg.CurrentMode != EnvDTE.dbgDebugMode.dbgDesignMode ? (Shell.Dbg.CurrentMode == EnvDTE.dbgDebugMode.dbgBreakMode ? " (Debugging - break)" : " (Debugging)") : "");

        public void Run(string command, string args)
        {
            try { Shell.Cmds.Execute(command, args); }
            catch (Exception e) { MessageBox.Show(this, (e.InnerException ?? e).Message, "Microsoft Visual Studio"); }
        }

        /// <summary>F5 runs the command it is bound to (Command.Bindings "Global::F5").</summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Only F5 is looked up among the commands' bindings, so any other key bound through
            // Command.Bindings does nothing here, unlike Visual Studio, which honours each
            // binding.
            var c = keyData == Keys.F5 ? Shell.Cmds.List.FirstOrDefault(x => ((object[])x.Bindings).Contains("Global::F5")) : null;
            if (c == null) return base.ProcessCmdKey(ref msg, keyData);
            if (c.Enabled()) Run(c.Name, "");
            return true;
        }

        // ---------- menus and toolbars, drawn from the command bars ----------

        /// <summary>Redraws bars after a change and re-queries enabled states (QueryStatus) on the idle timer.</summary>
        public void RefreshUi(bool force)
        {
            if (drawn != Shell.Version) { drawn = Shell.Version; DrawMenu(); DrawToolbars(); }
            foreach (ToolStripItem i in menu.Items) if (i.Tag is CtlImpl c) i.Enabled = IsEnabled(c);
            foreach (var bar in Shell.Bars.Bars.Where(b => b.Strip != null && b.Strip.Visible))
                foreach (ToolStripItem i in bar.Strip.Items) if (i.Tag is CtlImpl c) i.Enabled = IsEnabled(c);
        }

        bool IsEnabled(CtlImpl c)
        {
            if (c.Command == null) return c.Enabled;
            return c.Command.Target != null ? c.Command.Enabled() : c.Enabled && c.Command.CanRun();
        }

        ToolStripItem Item(CtlImpl c, bool inMenu)
        {
            ToolStripItem item;
            if (c.Kind == MsoControlType.msoControlPopup)
            {
                var mi = new ToolStripMenuItem(c.Caption);
                mi.DropDownItems.Add("(empty)");
                mi.DropDownOpening += (s, e) => Fill(mi.DropDownItems, c.Sub);
                item = mi;
            }
            else
            {
                item = inMenu ? (ToolStripItem)new ToolStripMenuItem(c.Caption) : new ToolStripButton(c.Caption) { DisplayStyle = ToolStripItemDisplayStyle.Text };
                item.Click += (s, e) => { if (c.Command != null) Run(c.Command.Name, ""); };
            }
            item.ToolTipText = c.TooltipText;
            item.Tag = c;
            item.Enabled = IsEnabled(c);
            c.Ui = item;
            return item;
        }

        void Fill(ToolStripItemCollection items, BarImpl bar, bool inMenu = true)
        {
            items.Clear();
            if (bar == null) return;
            foreach (var c in bar.Ctls.Where(x => x.Visible).ToList())
            {
                if (c.BeginGroup && items.Count > 0) items.Add(new ToolStripSeparator());
                items.Add(Item(c, inMenu));
            }
            if (items.Count == 0 && inMenu) items.Add(new ToolStripMenuItem("(empty)") { Enabled = false });
        }

        void DrawMenu()
        {
            var bar = Shell.Bars.Bars.FirstOrDefault(b => b.Type == MsoBarType.msoBarTypeMenuBar);
            menu.SuspendLayout();
            menu.Items.Clear();
            if (bar != null) foreach (var c in bar.Ctls.Where(x => x.Visible).ToList()) menu.Items.Add(Item(c, true));
            menu.ResumeLayout();
        }

        void DrawToolbars()
        {
            foreach (var bar in Shell.Bars.Bars.Where(b => b.Type == MsoBarType.msoBarTypeNormal))
            {
                bool isNew = bar.Strip == null;
                if (isNew) bar.Strip = new ToolStrip { Text = bar.Name, Dock = DockStyle.None, AutoSize = false, GripStyle = ToolStripGripStyle.Hidden, ContextMenuStrip = BarMenu(bar) };
                bar.Strip.SuspendLayout();
                Fill(bar.Strip.Items, bar, false);
                bar.Strip.Items.Insert(0, new ToolStripLabel(bar.Name + ":") { ForeColor = SystemColors.GrayText });
                bar.Strip.ResumeLayout();
                bar.Strip.Visible = bar.Visible;
            }
            LayoutBars();
        }

        Panel PanelFor(MsoBarPosition p) =>
            p == MsoBarPosition.msoBarBottom ? bottomBars : p == MsoBarPosition.msoBarLeft ? leftBars : p == MsoBarPosition.msoBarRight ? rightBars : topBars;

        /// <summary>Puts a toolbar where its Position and RowIndex ask (rows are 1-based) and lays the bars out.</summary>
        public void Place(BarImpl bar, bool fromModel) => LayoutBars();

        /// <summary>Lays each docked toolbar out in rows by RowIndex, in Left order within a row.</summary>
        void LayoutBars()
        {
            foreach (var pos in new[] { MsoBarPosition.msoBarTop, MsoBarPosition.msoBarBottom, MsoBarPosition.msoBarLeft, MsoBarPosition.msoBarRight })
            {
                var panel = PanelFor(pos);
                bool vertical = pos == MsoBarPosition.msoBarLeft || pos == MsoBarPosition.msoBarRight;
                var bars = Shell.Bars.Bars.Where(b => b.Strip != null && b.Visible && (b.Wanted.pos == pos || (pos == MsoBarPosition.msoBarTop && b.Wanted.pos == MsoBarPosition.msoBarFloating))).ToList();
                panel.SuspendLayout();
                int across = 0, rowNo = 0;
                foreach (var row in bars.GroupBy(b => b.Wanted.row).OrderBy(g => g.Key))
                {
                    rowNo++;
                    int along = 0, thick = 0;
                    foreach (var b in row.OrderBy(b => b.Wanted.left))
                    {
                        var st = b.Strip;
                        st.LayoutStyle = vertical ? ToolStripLayoutStyle.VerticalStackWithOverflow : ToolStripLayoutStyle.HorizontalStackWithOverflow;
                        if (st.Parent != panel) { st.Parent?.Controls.Remove(st); panel.Controls.Add(st); }
                        var size = st.GetPreferredSize(Size.Empty);
                        int room = (vertical ? panel.Parent?.ClientSize.Height : panel.Parent?.ClientSize.Width) ?? 0;
                        if (room > 0 && along + (vertical ? size.Height : size.Width) > room)
                            size = vertical ? new Size(size.Width, Math.Max(60, room - along)) : new Size(Math.Max(60, room - along), size.Height);
                        st.Size = size;
                        st.Location = vertical ? new Point(across, along) : new Point(along, across);
                        b.ShownRow = rowNo;
                        along += (vertical ? size.Height : size.Width) + 2;
                        thick = Math.Max(thick, vertical ? size.Width : size.Height);
                    }
                    across += thick;
                }
                if (vertical) panel.Width = across; else panel.Height = across;
                panel.ResumeLayout();
            }
        }

        public MsoBarPosition? PositionOf(BarImpl bar) => null;
        public int? RowOf(BarImpl bar) => bar.Strip != null && bar.Strip.Parent != null ? bar.ShownRow : (int?)null;

        /// <summary>A toolbar's own menu (right-click): move it to another row or side, as a user drags it in Visual Studio.</summary>
        ContextMenuStrip BarMenu(BarImpl bar)
        {
            var cm = new ContextMenuStrip();
            cm.Items.Add("Move to Previous Row", null, (s, e) => bar.RowIndex = Math.Max(1, bar.RowIndex - 1));
            cm.Items.Add("Move to Next Row", null, (s, e) => bar.RowIndex = bar.RowIndex + 1);
            cm.Items.Add(new ToolStripSeparator());
            foreach (var p in new[] { MsoBarPosition.msoBarTop, MsoBarPosition.msoBarBottom, MsoBarPosition.msoBarLeft, MsoBarPosition.msoBarRight })
                cm.Items.Add("Dock " + p.ToString().Substring(6), null, (s, e) => { bar.Position = p; bar.RowIndex = 1; });
            cm.Items.Add("Hide", null, (s, e) => bar.Visible = false);
            return cm;
        }

        public void Drop(BarImpl bar)
        {
            if (bar.Strip == null) return;
            bar.Strip.Parent?.Controls.Remove(bar.Strip);
            bar.Strip.Dispose();
            bar.Strip = null;
        }

        // ---------- Solution Explorer ----------

        public void ShowSolution()
        {
            Text = Title();
            tree.BeginUpdate();
            tree.Nodes.Clear();
            selected.Clear();
            var m = Shell.Sln.M;
            if (m != null)
            {
                var root = tree.Nodes.Add("Solution '" + Path.GetFileNameWithoutExtension(Win.Local(m.Path)) + "' (" + m.All.Count(p => !p.IsFolder) + " projects)");
                root.Tag = Shell.Sln;
                foreach (var p in m.Top) AddProject(root.Nodes, p);
                root.Expand();
                foreach (TreeNode n in root.Nodes) n.Expand();
            }
            tree.EndUpdate();
            Shell.Evts.Selection.Raise("OnChange");
            // For the tests: DEVENV_SELECT names the projects a user clicks once the solution is open.
            var pick = (Environment.GetEnvironmentVariable("DEVENV_SELECT") ?? "").Split(';');
            foreach (var n in Nodes(tree.Nodes).Where(n => n.Tag is ProjectImpl p && pick.Contains(p.Name))) Select(n, selected.Count > 0);
        }

        static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Nodes(n.Nodes)));

        /// <summary>For the tests (DEVENV_DUMP): each bar's row, its controls as shown (caption, enabled) and the Error List.</summary>
        public void Dump(string file)
        {
            var lines = new List<string>();
            foreach (var bar in Shell.Bars.Bars)
            {
                lines.Add(bar.Name + "|row " + bar.RowIndex);
                DumpControls(lines, bar.Name, bar);
            }
            foreach (ListViewItem i in errors.Items) lines.Add("Error List|" + string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text)));
            File.WriteAllLines(file, lines);
        }

        void DumpControls(List<string> lines, string path, BarImpl bar)
        {
            foreach (var c in bar.Ctls.Where(c => c.Visible))
            {
                lines.Add(path + "|" + c.Caption + "|" + (IsEnabled(c) ? "on" : "off"));
                if (c.Sub != null) DumpControls(lines, path + ">" + c.Caption, c.Sub);
            }
        }

        void AddProject(TreeNodeCollection nodes, ProjectImpl p)
        {
            var n = nodes.Add(p.Name);
            n.Tag = p;
            foreach (var i in p.Items) AddItem(n.Nodes, i);
        }

        void AddItem(TreeNodeCollection nodes, ItemImpl i)
        {
            if (i.Sub != null) { AddProject(nodes, i.Sub); return; }
            var n = nodes.Add(i.Name);
            n.Tag = i;
            foreach (var c in i.Children) AddItem(n.Nodes, c);
        }

        void TreeClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            bool ctrl = (ModifierKeys & Keys.Control) != 0;
            if (e.Button == MouseButtons.Right)
            {
                if (!selected.Contains(e.Node)) Select(e.Node, false);
                ShowContextMenu(e.Location);
                return;
            }
            // Only plain clicks and Ctrl+clicks are told apart, so Shift+click selects just the
            // clicked node, whereas Visual Studio's Solution Explorer selects the range between
            // nodes.
            Select(e.Node, ctrl);
        }

        /// <summary>Selects a node (Ctrl adds or removes it) and raises SelectionEvents.OnChange.</summary>
        public void Select(TreeNode n, bool add)
        {
            if (!add) { foreach (var s in selected) s.BackColor = Color.Empty; selected.Clear(); }
            if (add && selected.Contains(n)) { selected.Remove(n); n.BackColor = Color.Empty; }
            else if (n != null) { selected.Add(n); n.BackColor = SystemColors.GradientActiveCaption; }
            selecting = true;
            tree.SelectedNode = n;
            selecting = false;
            Shell.Evts.Selection.Raise("OnChange");
            RefreshUi(false);
        }

        public List<object> Selection() => selected.Select(n => n.Tag).Where(t => t != null).ToList();
        public List<ProjectImpl> SelectedProjects() =>
            Selection().Select(o => o as ProjectImpl ?? (o as ItemImpl)?.Owner).Where(p => p != null && !p.IsFolder).Distinct().ToList();

        void ShowContextMenu(Point at)
        {
            var sel = Selection();
            string name = sel.Count == 1 && sel[0] is SolutionImpl ? "Solution"
                : sel.All(o => o is ProjectImpl) && sel.Count > 1 ? "Cross Project Multi Project"
                : sel.Count == 1 && sel[0] is ProjectImpl ? "Project" : "Item";
            var bar = Shell.Bars.Bars.FirstOrDefault(b => b.Name == name && b.Type == MsoBarType.msoBarTypePopup);
            if (bar == null) return;
            var cm = new ContextMenuStrip();
            Fill(cm.Items, bar);
            cm.Show(tree, at);
        }

        public void OpenSelected()
        {
            foreach (var i in Selection().OfType<ItemImpl>().Where(i => i.Kind == SolutionModel.FileKind && i.Sub == null)) OpenDocument(i.Path, 0, 0);
        }

        public void OpenSolutionDialog(string args)
        {
            string file = args?.Trim('"', ' ');
            if (string.IsNullOrEmpty(file))
            {
                using (var d = new OpenFileDialog { Filter = "Solution Files (*.sln)|*.sln" })
                    if (d.ShowDialog(this) == DialogResult.OK) file = d.FileName; else return;
            }
            Shell.Sln.Open(Win.Path(Path.GetFullPath(Win.Local(file))));
        }

        // ---------- tool windows ----------

        public bool IsShown(WindowImpl w) => w.Content == null ? w == ExplorerWindow || w.Proxy == Shell.Wins.Main : pages.ContainsKey(w);

        public void ShowWindow(WindowImpl w)
        {
            if (w.Content == null) return;
            TabPage page;
            if (!pages.TryGetValue(w, out page))
            {
                page = new TabPage(w.Caption);
                page.Controls.Add(w.Content);
                pages[w] = page;
                tools.TabPages.Add(page);
            }
            tools.SelectedTab = page;
        }

        public void HideWindow(WindowImpl w)
        {
            TabPage page;
            if (!pages.TryGetValue(w, out page)) return;
            tools.TabPages.Remove(page);
            page.Controls.Remove(w.Content);
            pages.Remove(w);
        }

        // ---------- Output window ----------

        public void PanesChanged()
        {
            paneBox.Items.Clear();
            foreach (var p in Shell.Out.Panes) paneBox.Items.Add(p.Name);
            if (Shell.Out.Active == null && Shell.Out.Panes.Count > 0) Shell.Out.Active = Shell.Out.Panes[0];
            paneBox.SelectedIndex = Shell.Out.Panes.IndexOf(Shell.Out.Active);
        }

        public void ShowPane(PaneImpl p)
        {
            paneBox.SelectedIndex = Shell.Out.Panes.IndexOf(p);
            ShowPaneIfActive(p);
            ShowWindow(OutputWindow);
        }

        public void ShowPaneIfActive(PaneImpl p) { if (p == Shell.Out.Active) { outText.Text = Tail(p); shown = p.Text.Length; } }
        static string Tail(PaneImpl p) => p.Text.Length > 100000 ? p.Text.ToString(p.Text.Length - 100000, 100000) : p.Text.ToString();
        /// <summary>The pane keeps all its text; five times a second the window gets what came since in one append, and shows
        /// at most its last 200,000 characters (Mono's TextBox slows down past that, and when appended to line by line).</summary>
        void FlushPane()
        {
            var p = Shell.Out.Active;
            if (p == null || p.Text.Length == shown) return;
            if (p.Text.Length < shown || outText.TextLength + p.Text.Length - shown > 200000) ShowPaneIfActive(p);
            else { outText.AppendText(p.Text.ToString(shown, p.Text.Length - shown)); shown = p.Text.Length; }
        }
        public void SelectAllIfActive(PaneImpl p) { if (p == Shell.Out.Active) outText.SelectAll(); }

        // ---------- Error List ----------

        public void FillErrors()
        {
            errors.BeginUpdate();
            errors.Items.Clear();
            try
            {
                foreach (var r in Services.Rows())
                    errors.Items.Add(new ListViewItem(new[] { r.cat, r.text, r.doc, r.line.ToString(), r.col.ToString() }) { Tag = r.item });
            }
            catch (Exception e) { Shell.Report("Error List", e); }
            errors.EndUpdate();
            ErrorWindow.Caption = "Error List";
        }

        // ---------- documents ----------

        /// <summary>Opens a file in a simple text window (one row per line) at a line (0-based; -1 leaves it where it is).</summary>
        public void OpenDocument(string path, int line, int col)
        {
            Shell.Docs.Get(path);
            var page = docs.TabPages.Cast<TabPage>().FirstOrDefault(t => (string)t.Tag == path);
            if (page == null)
            {
                page = new TabPage(Path.GetFileName(Win.Local(path))) { Tag = path, ToolTipText = path };
                // The file is shown as a list of lines with tabs widened to four spaces and cannot
                // be edited, unlike a document in Visual Studio's editor.
                var box = new ListBox { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9), IntegralHeight = false, HorizontalScrollbar = true };
                try { box.Items.AddRange(File.ReadAllLines(Win.Local(path)).Select(l => (object)l.Replace("\t", "    ")).ToArray()); }
                catch (Exception e) { box.Items.Add(e.Message); }
                page.Controls.Add(box);
                docs.TabPages.Add(page);
            }
            docs.SelectedTab = page;
            var lb = (ListBox)page.Controls[0];
            // Only the line is applied and col is ignored, whereas Visual Studio's editor also
            // puts the caret at the column.
            if (line >= 0 && line < lb.Items.Count)
            {
                lb.SelectedIndex = line;
                lb.TopIndex = Math.Max(0, line - 5);
                lb.Focus();
            }
        }

    }
}
