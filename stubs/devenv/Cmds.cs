// Stands in for Visual Studio's commands (EnvDTE.Commands2, Command) and its command bars
// (CommandBars, CommandBar, CommandBarControl): the model the host's menus and toolbars are drawn from.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EnvDTE;
using Extensibility;
using Microsoft.VisualStudio.CommandBars;

namespace DevEnv
{
    public class CommandImpl : Obj
    {
        public string Name { get; set; }
        public string Guid { get; set; }
        public int ID { get; set; }
        public string ButtonText, Tooltip;
        public Action<string> Run;          // the host's own command
        public IDTCommandTarget Target;     // an add-in's command
        public Func<bool> CanRun = () => true;
        object[] bindings = new object[0];
        /// <summary>Key bindings ("Global::F5"): a key given to this command is taken from the others.</summary>
        public object Bindings
        {
            get => bindings;
            set
            {
                bindings = value is string s ? new object[] { s } : value is Array a ? a.Cast<object>().ToArray() : new object[0];
                foreach (var c in Shell.Cmds.List.Where(c => c != this)) c.bindings = c.bindings.Except(bindings).ToArray();
            }
        }
        public DTE DTE => Shell.Dte;
        public void Delete() => Shell.Cmds.List.Remove(this);

        public object AddControl(object owner, int position)
        {
            var bar = (BarImpl)((Px)owner).Target;
            var c = new CtlImpl { Bar = bar, Kind = MsoControlType.msoControlButton, Command = this, Caption = ButtonText ?? Name, TooltipText = Tooltip ?? "" };
            bar.Insert(c, position);
            return c.Proxy;
        }

        public bool Enabled()
        {
            if (Target == null) return CanRun();
            var st = vsCommandStatus.vsCommandStatusUnsupported;
            object text = null;
            try { Target.QueryStatus(Name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref st, ref text); }
            catch (Exception e) { Shell.Report("QueryStatus " + Name, e); return false; }
            return (st & vsCommandStatus.vsCommandStatusEnabled) != 0;
        }
    }

    public class CommandsImpl : Obj
    {
        public List<CommandImpl> List = new List<CommandImpl>();
        public ICommands P => (ICommands)Proxy;
        public int Count => List.Count;
        public DTE DTE => Shell.Dte;
        public IEnumerator GetEnumerator() => List.Select(c => c.Proxy).ToList().GetEnumerator();
        int nextId = 1;
        const string HostGuid = "{7F4C3A10-5D2B-4E61-9A8C-2B0D9E6F1C01}";

        public CommandImpl Find(string name) => List.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        public Command Item(object index, int id)
        {
            CommandImpl c = index is string s
                ? (id == -1 || id == 0 ? Find(s) : List.FirstOrDefault(x => string.Equals(x.Guid, s, StringComparison.OrdinalIgnoreCase) && x.ID == id))
                : Convert.ToInt32(index) >= 1 && Convert.ToInt32(index) <= List.Count ? List[Convert.ToInt32(index) - 1] : null;
            if (c == null) throw new ArgumentException("The parameter is incorrect: no command " + index);
            return (Command)c.Proxy;
        }

        public CommandImpl AddHost(string name, Action<string> run, string guid = HostGuid, int id = 0)
        {
            var c = new CommandImpl { Name = name, Guid = guid, ID = id == 0 ? nextId++ : id, Run = run };
            Px.Make<Command>(c);
            List.Add(c);
            return c;
        }

        /// <summary>
        /// msoButton, bitmap, contextGuids, status, style and type are ignored here, so controls
        /// made from the command show its button text only, where Visual Studio also draws the
        /// given bitmap.
        /// </summary>
        public Command AddNamedCommand2(AddIn addIn, string name, string buttonText, string tooltip, bool msoButton, object bitmap,
            ref object[] contextGuids, int status, int style, EnvDTE80.vsCommandControlType type)
        {
            string full = addIn.ProgID + "." + name;
            if (Find(full) != null) throw new ArgumentException("A command with that name already exists: " + full);
            var c = new CommandImpl { Name = full, Guid = addIn.Guid, ID = nextId++, ButtonText = buttonText, Tooltip = tooltip, Target = (IDTCommandTarget)addIn.Object };
            Px.Make<Command>(c);
            List.Add(c);
            return (Command)c.Proxy;
        }

        public void CommandInfo(object control, out string guid, out int id)
        {
            var c = (((Px)control).Target as CtlImpl)?.Command;
            guid = c?.Guid ?? "{00000000-0000-0000-0000-000000000000}";
            id = c?.ID ?? 0;
        }

        /// <summary>Runs a command as Visual Studio does: CommandEvents.BeforeExecute (CancelDefault), then
        /// the host's handler or the add-in's QueryStatus and Exec, then AfterExecute.</summary>
        public void Execute(string name, string args)
        {
            var c = Find((name ?? "").Trim());
            if (c == null) throw new ArgumentException("Command \"" + name + "\" is not valid.");
            object cin = args ?? "", cout = null;
            var before = new object[] { c.Guid, c.ID, cin, cout, false };
            foreach (var e in Shell.Evts.For(c)) e.Raise("BeforeExecute", before);
            if (!(bool)before[4])
            {
                if (!c.Enabled()) throw new COMException("Command \"" + c.Name + "\" is not available.", unchecked((int)0x80040100));
                if (c.Run != null) c.Run(args ?? "");
                else
                {
                    object varIn = args ?? "", varOut = null;
                    bool handled = false;
                    c.Target.Exec(c.Name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
                }
            }
            foreach (var e in Shell.Evts.For(c)) e.Raise("AfterExecute", c.Guid, c.ID, cin, cout);
            Shell.Form.RefreshUi(false);
        }
    }

    /// <summary>One command bar: the menu bar, a toolbar, a context menu or a popup's drop-down.</summary>
    public class BarImpl : Obj
    {
        public string Name { get; set; }
        public MsoBarType Type { get; set; } = MsoBarType.msoBarTypeNormal;
        public List<CtlImpl> Ctls = new List<CtlImpl>();
        public CtlImpl Owner;                   // the popup control that shows this bar
        public bool Enabled { get; set; } = true;
        public bool BuiltIn { get; set; } = true;
        public ToolStrip Strip;                 // the toolbar drawn for it
        public int ShownRow;
        bool visible = true;
        MsoBarPosition position = MsoBarPosition.msoBarTop;
        int rowIndex = 1, left, top;

        public bool Visible { get => visible; set { visible = value; Shell.Changed(); Shell.Form?.Place(this, true); } }
        public int Index => Shell.Bars.Bars.IndexOf(this) + 1;
        public CommandBarControls Controls => Px.Make<IColl>(new CtlsImpl { Bar = this });

        // Where the toolbar sits: read from the drawn toolbar, so a user's drag is what gets saved.
        public MsoBarPosition Position
        {
            get => Shell.Form.PositionOf(this) ?? position;
            set { position = value; Shell.Form.Place(this, true); }
        }
        public int RowIndex
        {
            get => Shell.Form.RowOf(this) ?? rowIndex;
            set { rowIndex = value; Shell.Form.Place(this, true); }
        }
        public int Left { get => Strip != null && Strip.Parent != null ? Strip.Left : left; set { left = value; Shell.Form.Place(this, true); } }
        public int Top { get => Strip != null && Strip.Parent != null ? Strip.Top : top; set { top = value; Shell.Form.Place(this, true); } }
        public (MsoBarPosition pos, int row, int left, int top) Wanted => (position, rowIndex, left, top);

        public void Delete()
        {
            Shell.Bars.Bars.Remove(this);
            if (Owner == null) Shell.Form.Drop(this);
            Owner?.Delete(null);
            Shell.Changed();
        }

        public void Insert(CtlImpl c, object before)
        {
            c.Bar = this;
            int i = before == null || before is Missing || before == System.Type.Missing ? Ctls.Count : Math.Max(0, Math.Min(Ctls.Count, Convert.ToInt32(before) - 1));
            Ctls.Insert(i, c);
            Px.Make<IControl>(c);
            Shell.Changed();
        }

        public CtlImpl Add(string caption, CommandImpl cmd = null, bool group = false)
        {
            var c = new CtlImpl { Caption = caption, Command = cmd, BeginGroup = group, Kind = MsoControlType.msoControlButton };
            Insert(c, null);
            return c;
        }

        public CtlImpl Popup(string caption)
        {
            var c = new CtlImpl { Caption = caption, Kind = MsoControlType.msoControlPopup };
            c.Sub = new BarImpl { Name = caption.Replace("&", ""), Type = MsoBarType.msoBarTypePopup, Owner = c };
            Px.Make<CommandBar>(c.Sub);
            Insert(c, null);
            return c;
        }
    }

    /// <summary>A control on a bar: a command button or a popup.</summary>
    public class CtlImpl : Obj
    {
        public BarImpl Bar, Sub;
        public CommandImpl Command;
        public MsoControlType Kind;
        public ToolStripItem Ui;               // what it is drawn as, while drawn
        string caption = "";
        bool enabled = true, visible = true, group;

        public string Caption { get => caption; set { caption = value ?? ""; if (Ui != null && !Ui.IsDisposed) Ui.Text = caption; Shell.Changed(); } }
        public bool Enabled { get => enabled; set { enabled = value; if (Ui != null && Command?.Target == null) Ui.Enabled = value; } }
        public bool Visible { get => visible; set { visible = value; Shell.Changed(); } }
        public bool BeginGroup { get => group; set { group = value; Shell.Changed(); } }
        public MsoControlType Type => Kind;
        public int Index => Bar.Ctls.IndexOf(this) + 1;
        public int Id => Command?.ID ?? 1;
        public CommandBar Parent => (CommandBar)Bar.Proxy;
        public CommandBar CommandBar => (CommandBar)Sub?.Proxy;
        public string TooltipText { get; set; } = "";

        /// <summary>
        /// temporary is ignored, so the control goes at once and for good, where Visual Studio's
        /// Delete with temporary true removes it for the current session only.
        /// </summary>
        public void Delete(object temporary)
        {
            Bar.Ctls.Remove(this);
            if (Sub != null) Shell.Bars.Bars.Remove(Sub);
            Shell.Changed();
        }
    }

    public class BarsImpl : Obj
    {
        public List<BarImpl> Bars = new List<BarImpl>();
        public IBars P => (IBars)Proxy;
        public int Count => Bars.Count;
        public IEnumerator GetEnumerator() => Bars.Select(b => b.Proxy).ToList().GetEnumerator();

        public CommandBar get_Item(object index)
        {
            BarImpl b = index is string s ? Bars.FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase))
                : Convert.ToInt32(index) >= 1 && Convert.ToInt32(index) <= Bars.Count ? Bars[Convert.ToInt32(index) - 1] : null;
            if (b == null) throw new ArgumentException("The parameter is incorrect: no command bar " + index);
            return (CommandBar)b.Proxy;
        }

        public BarImpl New(string name, MsoBarType type, bool builtIn = true)
        {
            var b = new BarImpl { Name = name, Type = type, BuiltIn = builtIn };
            Px.Make<CommandBar>(b);
            Bars.Add(b);
            return b;
        }

        /// <summary>A new toolbar (CommandBars.Add), drawn where its Position/RowIndex say.</summary>
        public CommandBar Add(object name, object position, object menuBar, object temporary)
        {
            // menuBar and temporary are ignored here. In Visual Studio's CommandBars.Add, true for
            // these makes the new bar replace the active menu bar, or makes it be deleted when the
            // application closes.
            string n = name as string ?? "Custom " + (Bars.Count + 1);
            if (Bars.Any(b => b.Name == n && b.Type == MsoBarType.msoBarTypeNormal)) throw new ArgumentException("A command bar named " + n + " already exists");
            var bar = New(n, MsoBarType.msoBarTypeNormal, false);
            if (position is MsoBarPosition || position is int) bar.Position = (MsoBarPosition)Convert.ToInt32(position);
            Shell.Changed();
            return (CommandBar)bar.Proxy;
        }
    }

    /// <summary>A bar's Controls: found by caption (ignoring '&') or 1-based index; Add inserts a control.</summary>
    public class CtlsImpl : Obj
    {
        public BarImpl Bar;
        public int Count => Bar.Ctls.Count;
        public object Parent => Bar.Proxy;
        public IEnumerator GetEnumerator() => Bar.Ctls.Select(c => c.Proxy).ToList().GetEnumerator();
        public CommandBarControl get_Item(object index)
        {
            var c = new Coll { NameOf = o => ((CommandBarControl)o).Caption };
            c.Items.AddRange(Bar.Ctls.Select(x => x.Proxy));
            return (CommandBarControl)c.Item(index);
        }
        public CommandBarControl Add(object type, object id, object parameter, object before, object temporary)
        {
            // id and parameter are ignored, so the new control has no command behind it, where
            // Visual Studio's Controls.Add with a built-in Id adds a copy of that built-in
            // control. temporary is ignored too.
            var kind = type is MsoControlType t ? t : type is int i ? (MsoControlType)i : MsoControlType.msoControlButton;
            var c = new CtlImpl { Kind = kind };
            if (kind == MsoControlType.msoControlPopup)
            {
                c.Sub = new BarImpl { Name = "", Type = MsoBarType.msoBarTypePopup, Owner = c };
                Px.Make<CommandBar>(c.Sub);
            }
            Bar.Insert(c, before);
            return (CommandBarControl)c.Proxy;
        }
    }
}
