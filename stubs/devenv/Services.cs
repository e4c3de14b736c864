// Stands in for the Visual Studio services the add-in and the Shell stand-in reach through the DTE's
// OLE IServiceProvider: SVsTaskList (Error List), SVsUIShell (FindToolWindow), IVsUIShellOpenDocument,
// IVsTextManager (go to a line), SVsSolution and SVsSolutionBuildManager (the up-to-date check). Each is
// handed out as a COM pointer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace DevEnv
{
    /// <summary>
    /// Hands out a few Visual Studio services as proxies over small classes. Each service is made
    /// once per GUID and then reused, and a GUID it does not know gives E_NOINTERFACE. Any member
    /// of these interfaces that is not written here throws NotImplementedException when called,
    /// whereas Visual Studio implements the whole interface.
    /// </summary>
    public static class Services
    {
        const int S_OK = 0, E_FAIL = unchecked((int)0x80004005), E_NOINTERFACE = unchecked((int)0x80004002);
        static readonly Dictionary<Guid, object> made = new Dictionary<Guid, object>();
        public static readonly Guid ErrorListGuid = new Guid("{D78612C7-9962-4B83-95D9-268046DAD23A}");
        public static TaskListImpl Tasks = new TaskListImpl();

        static object Make(Guid g)
        {
            if (g == typeof(SVsTaskList).GUID) return Px.Make<IVsTaskList>(Tasks);
            if (g == typeof(SVsUIShell).GUID) return Px.Make<IVsUIShell>(new UiShellImpl());
            if (g == typeof(IVsUIShellOpenDocument).GUID || g == typeof(SVsUIShellOpenDocument).GUID) return Px.Make<IVsUIShellOpenDocument>(new OpenDocImpl());
            if (g == typeof(VsTextManagerClass).GUID || g == typeof(SVsTextManager).GUID) return Px.Make<IVsTextManager>(new TextMgrImpl());
            if (g == typeof(SVsSolution).GUID) return Px.Make<IVsSolution>(new VsSolutionImpl());
            if (g == typeof(SVsSolutionBuildManager).GUID) return Px.Make<IVsSolutionBuildManager>(new BuildMgrImpl());
            return null;
        }

        public static int Query(Guid service, out IntPtr obj)
        {
            object o;
            if (!made.TryGetValue(service, out o)) made[service] = o = Make(service);
            obj = o == null ? IntPtr.Zero : Marshal.GetIUnknownForObject(o);
            return o == null ? E_NOINTERFACE : S_OK;
        }

        public class TaskListImpl : Obj
        {
            public Dictionary<uint, IVsTaskProvider> Providers = new Dictionary<uint, IVsTaskProvider>();
            uint next = 1;
            public int RegisterTaskProvider(IVsTaskProvider p, out uint cookie) { cookie = next++; Providers[cookie] = p; return S_OK; }
            public int UnregisterTaskProvider(uint cookie) { Providers.Remove(cookie); Shell.Form.FillErrors(); return S_OK; }
            public int RefreshTasks(uint cookie) { Shell.Form.FillErrors(); return S_OK; }
        }

        /// <summary>The Error List's rows: every provider's tasks (text, document, line, column, category).</summary>
        public static List<(string cat, string text, string doc, int line, int col, IVsTaskItem item)> Rows()
        {
            var rows = new List<(string, string, string, int, int, IVsTaskItem)>();
            foreach (var p in Tasks.Providers.Values)
            {
                IVsEnumTaskItems en;
                if (p.EnumTaskItems(out en) != S_OK || en == null) continue;
                var one = new IVsTaskItem[1];
                var got = new uint[1];
                while (en.Next(1, one, got) == S_OK && got[0] == 1 && one[0] != null)
                {
                    var t = one[0];
                    string text, doc; int line, col; uint cat = 1;
                    t.get_Text(out text); t.Document(out doc); t.Line(out line); t.Column(out col);
                    (t as IVsErrorItem)?.GetCategory(out cat);
                    rows.Add((cat == 0 ? "Error" : cat == 1 ? "Warning" : "Message", text, doc, line + 1, col + 1, t));
                    one[0] = null;
                }
            }
            return rows;
        }

        public class FrameImpl : Obj
        {
            public WindowImpl Window;
            public string Doc;
            public int Show() { if (Window != null) Shell.Form.ShowWindow(Window); else Shell.Form.OpenDocument(Doc, 0, 0); return S_OK; }
            public int Hide() { if (Window != null) Shell.Form.HideWindow(Window); return S_OK; }
            public int GetProperty(int propid, out object v)
            {
                v = null;
                if (propid == (int)__VSFPROPID.VSFPROPID_DocData && Doc != null) v = Px.Make<ITextBuffer>(new TextBufImpl { Doc = Doc });
                else if (propid == (int)__VSFPROPID.VSFPROPID_Caption) v = Window?.Caption ?? Doc;
                else if (propid == (int)__VSFPROPID.VSFPROPID_DocView) v = Window?.Object;
                return v == null ? E_FAIL : S_OK;
            }
        }

        public class UiShellImpl : Obj
        {
            /// <summary>
            /// The flags argument is ignored: only the Error List and windows that already exist
            /// are found, so asking Visual Studio to force-create a tool window gets E_FAIL here.
            /// </summary>
            public int FindToolWindow(uint flags, ref Guid slot, out IVsWindowFrame frame)
            {
                frame = null;
                if (slot == ErrorListGuid) { frame = Px.Make<IVsWindowFrame>(new FrameImpl { Window = Shell.Form.ErrorWindow }); return S_OK; }
                string g = slot.ToString("B").ToUpperInvariant();
                var w = Shell.Wins.List.Find(x => x.ObjectKind == g);
                if (w == null) return E_FAIL;
                frame = Px.Make<IVsWindowFrame>(new FrameImpl { Window = w });
                return S_OK;
            }
            public int GetDialogOwnerHwnd(out IntPtr h) { h = Shell.Form.Handle; return S_OK; }
        }

        public class OpenDocImpl : Obj
        {
            /// <summary>
            /// Unlike Visual Studio, which reports the project that owns the document, this gives
            /// no hierarchy or service provider, and it ignores the logical view it is asked for.
            /// </summary>
            public int OpenDocumentViaProject(string doc, ref Guid view, out IOleServiceProvider sp, out IVsUIHierarchy hier, out uint itemid, out IVsWindowFrame frame)
            {
                sp = null; hier = null; itemid = 0xFFFFFFFE;
                if (!System.IO.File.Exists(Win.Local(doc))) { frame = null; return E_FAIL; }
                Shell.Form.OpenDocument(Win.Path(doc), -1, 0);
                frame = Px.Make<IVsWindowFrame>(new FrameImpl { Doc = Win.Path(doc) });
                return S_OK;
            }
        }

        /// <summary>A document's text buffer (VsTextBuffer / IVsTextLines): it only knows its file.</summary>
        public class TextBufImpl : Obj
        {
            public string Doc;
        }

        public class TextMgrImpl : Obj
        {
            public int NavigateToLineAndColumn(IVsTextBuffer buf, ref Guid view, int startRow, int startCol, int endRow, int endCol)
            {
                var b = (buf as Px)?.Target as TextBufImpl ?? ((Px)(object)buf).Target as TextBufImpl;
                if (b == null) return E_FAIL;
                Shell.Form.OpenDocument(b.Doc, startRow, startCol);
                return S_OK;
            }
        }

        public class VsSolutionImpl : Obj
        {
            public int GetProjectOfUniqueName(string name, out IVsHierarchy h)
            {
                var p = Shell.Sln.M?.All.FirstOrDefault(x => !x.IsFolder && string.Equals(x.Unique, name, StringComparison.OrdinalIgnoreCase));
                h = p == null ? null : Px.Make<IVsUIHierarchy>(new HierImpl { P = p });
                return p == null ? E_FAIL : S_OK;
            }
        }

        /// <summary>A project's hierarchy: it only knows its project.</summary>
        public class HierImpl : Obj { public ProjectImpl P; }

        public class BuildMgrImpl : Obj
        {
            public int FindActiveProjectCfg(IntPtr r1, IntPtr r2, IVsHierarchy h, IVsProjectCfg[] cfg)
            {
                var p = (((object)h as Px)?.Target as HierImpl)?.P;
                if (p == null || cfg == null || cfg.Length == 0) return E_FAIL;
                cfg[0] = Px.Make<IVsProjectCfg>(new ProjectCfgImpl { P = p });
                return S_OK;
            }
        }

        /// <summary>A project's active configuration, as IVsProjectCfg and IVsBuildableProjectCfg.</summary>
        public class ProjectCfgImpl : Obj
        {
            public ProjectImpl P;
            public int get_BuildableProjectCfg(out IVsBuildableProjectCfg b) { b = Px.Make<IVsBuildableProjectCfg>(new ProjectCfgImpl { P = P }); return S_OK; }
            /// <summary>
            /// The pane and options are ignored. No project system is asked; the result comes only
            /// from comparing file times in UpToDate.
            /// </summary>
            public int StartUpToDateCheck(IVsOutputWindowPane pane, uint options) => UpToDate(P) ? S_OK : E_FAIL;
        }

        /// <summary>The project's newest output: its name with .exe, .dll or .lib, in a folder named after the
        /// active configuration (not obj) under the project's or the solution's folder; null when never built.</summary>
        public static string Output(ProjectImpl p)
        {
            char sep = Path.DirectorySeparatorChar;
            string name = Path.GetFileNameWithoutExtension(Win.Local(p.FullPath)), cfg = sep + new ConfigImpl().Name + sep;
            return new[] { Path.GetDirectoryName(Win.Local(p.FullPath)), Win.Local(Shell.Sln.M.Dir) }.Distinct()
                .SelectMany(d => Directory.GetFiles(d, name + ".*", SearchOption.AllDirectories))
                .Where(f => f.Contains(cfg) && !f.Contains(sep + "obj" + sep) && new[] { ".exe", ".dll", ".lib" }.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        }

        /// <summary>Up to date: the project's output is newer than the project file and every item.</summary>
        public static bool UpToDate(ProjectImpl p)
        {
            string o = Output(p);
            if (o == null) return false;
            var files = new List<string> { p.FullPath };
            var todo = new Stack<ItemImpl>(p.Items);
            while (todo.Count > 0) { var i = todo.Pop(); if (i.Kind == SolutionModel.FileKind) files.Add(i.Path); foreach (var c in i.Children) todo.Push(c); }
            return files.Select(Win.Local).Where(File.Exists).All(f => File.GetLastWriteTimeUtc(f) <= File.GetLastWriteTimeUtc(o));
        }
    }
}
