// Stands in for Visual Studio's windows: EnvDTE.Windows2/Window (Output, Error List, Solution Explorer,
// add-in tool windows made by CreateToolWindow2) and the Output window's panes with their text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using EnvDTE;

namespace DevEnv
{
    public class WindowImpl : Obj
    {
        public string Caption { get; set; }
        public string Kind = "Tool", ObjectKind;
        public object Object { get; set; }
        public Control Content;                // what the window shows
        public bool IsFloating { get; set; }
        public bool Linkable { get; set; } = true;
        public DTE DTE => Shell.Dte;
        public bool Visible
        {
            get => Shell.Form.IsShown(this);
            set { if (value) Shell.Form.ShowWindow(this); else Shell.Form.HideWindow(this); }
        }
        public void Activate() => Shell.Form.ShowWindow(this);
    }

    public class WindowsImpl : Obj
    {
        public List<WindowImpl> List = new List<WindowImpl>();
        public IWindows P => (IWindows)Proxy;
        public Window Main;
        public int Count => List.Count;
        public DTE DTE => Shell.Dte;
        public IEnumerator GetEnumerator() => List.Select(w => w.Proxy).ToList().GetEnumerator();

        public WindowImpl Add(string caption, string kindGuid, Control content, object obj)
        {
            var w = new WindowImpl { Caption = caption, ObjectKind = kindGuid.ToUpperInvariant(), Content = content, Object = obj };
            Px.Make<IWindow>(w);
            List.Add(w);
            return w;
        }

        /// <summary>Windows.Item(vsWindowKind... GUID or caption), as Visual Studio finds them.</summary>
        public Window Item(object index)
        {
            string s = index as string;
            WindowImpl w = s != null
                ? List.FirstOrDefault(x => string.Equals(x.ObjectKind, s, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Caption, s, StringComparison.OrdinalIgnoreCase))
                : Convert.ToInt32(index) >= 1 && Convert.ToInt32(index) <= List.Count ? List[Convert.ToInt32(index) - 1] : null;
            if (w == null) throw new ArgumentException("The parameter is incorrect: no window " + index);
            return (Window)w.Proxy;
        }

        /// <summary>Creates the named control from the given assembly and docks it as a tool window.</summary>
        public Window CreateToolWindow2(AddIn addin, string assembly, string cls, string caption, string guid, ref object control)
        {
            var asm = Assembly.LoadFrom(Win.Local(assembly));
            var ctl = (Control)asm.CreateInstance(cls, false) ?? throw new ArgumentException("No class " + cls + " in " + assembly);
            ctl.Dock = DockStyle.Fill;
            control = ctl;
            var w = Add(caption, new Guid(guid).ToString("B"), ctl, ctl);
            // Here the new tool window is shown at once, whereas Visual Studio leaves a window
            // from CreateToolWindow2 hidden until Visible is set to true.
            Shell.Form.ShowWindow(w);
            return (Window)w.Proxy;
        }
    }

    /// <summary>The Output window: named panes, one shown at a time.</summary>
    public class OutputImpl : Obj
    {
        public List<PaneImpl> Panes = new List<PaneImpl>();
        public PaneImpl Active;
        public DTE DTE => Shell.Dte;
        public OutputWindowPanes OutputWindowPanes
        {
            get
            {
                var c = new PanesImpl { Out = this };
                return Px.Make<IColl>(c);
            }
        }
        public OutputWindowPane ActivePane => (OutputWindowPane)Active?.Proxy;

        public PaneImpl Pane(string name)
        {
            var p = Panes.FirstOrDefault(x => x.Name == name);
            if (p == null)
            {
                p = new PaneImpl { Name = name, Out = this };
                Px.Make<OutputWindowPane>(p);
                Panes.Add(p);
                Shell.Form.PanesChanged();
            }
            return p;
        }
        public void Show(PaneImpl p) { Active = p; Shell.Form.ShowPane(p); }
    }

    public class PanesImpl : Obj
    {
        public OutputImpl Out;
        public int Count => Out.Panes.Count;
        public DTE DTE => Shell.Dte;
        public IEnumerator GetEnumerator() => Out.Panes.Select(p => p.Proxy).ToList().GetEnumerator();
        public OutputWindowPane Add(string name) => (OutputWindowPane)Out.Pane(name).Proxy;
        public OutputWindowPane Item(object index)
        {
            var c = new Coll { NameOf = o => ((OutputWindowPane)o).Name };
            c.Items.AddRange(Out.Panes.Select(p => p.Proxy));
            return (OutputWindowPane)c.Item(index);
        }
    }

    public class PaneImpl : Obj
    {
        public string Name { get; set; }
        public OutputImpl Out;
        public StringBuilder Text = new StringBuilder();
        /// <summary>
        /// Each read makes a new random GUID, so two reads of the same pane never match, whereas in
        /// Visual Studio a pane's Guid stays the same for the life of the pane.
        /// </summary>
        public string Guid => "{" + System.Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        public DTE DTE => Shell.Dte;
        public bool SelectedAll;
        public void OutputString(string s) => Text.Append(s ?? "");
        public void Clear() { Text.Clear(); SelectedAll = false; Shell.Form.ShowPaneIfActive(this); }
        public void Activate() => Out.Show(this);
        public TextDocument TextDocument => Px.Make<TextDocument>(new TextDocImpl { Pane = this });
    }

    public class TextDocImpl : Obj
    {
        public PaneImpl Pane;
        public DTE DTE => Shell.Dte;
        public TextSelection Selection => Px.Make<TextSelection>(new SelectionImpl { Pane = Pane });
    }

    /// <summary>The pane's selection: SelectAll then Text gives the whole pane.</summary>
    public class SelectionImpl : Obj
    {
        public PaneImpl Pane;
        public DTE DTE => Shell.Dte;
        public void SelectAll() { Pane.SelectedAll = true; Shell.Form.SelectAllIfActive(Pane); }
        /// <summary>
        /// Only SelectAll makes a selection here, so Text is the whole pane after it and empty
        /// otherwise, whereas Visual Studio's TextSelection.Text gives whatever text is actually
        /// selected.
        /// </summary>
        public string Text => Pane.SelectedAll ? Pane.Text.ToString() : "";
    }
}
