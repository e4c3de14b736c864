// Stands in for Visual Studio's solution object model (EnvDTE Solution, Project, ProjectItem and
// collections), read from a real .sln and its .vcxproj/.csproj files. Paths are in Windows form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using EnvDTE;

namespace DevEnv
{
    /// <summary>A 1-based collection that finds items by name or index, as EnvDTE collections do.</summary>
    public class Coll : Obj
    {
        public List<object> Items = new List<object>();
        public Func<object, string> NameOf = o => null;
        public object Parent;
        public int Count => Items.Count;
        public DTE DTE => Shell.Dte;

        public object Item(object index)
        {
            if (index is string s)
            {
                var hit = Items.FirstOrDefault(o => string.Equals(NameOf(o)?.Replace("&", ""), s.Replace("&", ""), StringComparison.OrdinalIgnoreCase));
                if (hit == null) throw new ArgumentException("The parameter is incorrect: no item named '" + s + "'");
                return hit;
            }
            int i = Convert.ToInt32(index);
            if (i < 1 || i > Items.Count) throw new ArgumentException("The parameter is incorrect: index " + i);
            return Items[i - 1];
        }
        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();

        public static IColl Make(IEnumerable<object> items, Func<object, string> nameOf, object parent = null)
        {
            var c = new Coll { NameOf = nameOf, Parent = parent };
            c.Items.AddRange(items);
            return Px.Make<IColl>(c);
        }
    }

    public static class Win
    {
        /// <summary>A path in the form Visual Studio hands out: absolute, with backslashes.</summary>
        public static string Path(string p) => p?.Replace('/', '\\');
        /// <summary>A path this machine's file calls reach (MONO_IOMAP maps the rest).</summary>
        public static string Local(string p) => p?.Replace('\\', System.IO.Path.DirectorySeparatorChar);
    }

    public class ProjectImpl : Obj
    {
        public string Name { get; set; }
        public string Kind, Guid, FullPath, Unique;
        public bool IsFolder => Kind == SolutionModel.FolderKind;
        public List<ItemImpl> Items = new List<ItemImpl>();
        public ItemImpl ParentItem;
        public bool Saved { get; set; } = true;
        public Project P => (Project)Proxy;

        public string FullName => IsFolder ? "" : Win.Path(FullPath);
        public string FileName => FullName;
        public string UniqueName => Unique;
        public ProjectItems ProjectItems => Coll.Make(Items.Select(i => i.Proxy), o => ((ProjectItem)o).Name, P);
        object vc;
        /// <summary>A .vcxproj's VCProject (from the C++ project model stand-in).</summary>
        public object Object
        {
            get
            {
                // Only a .vcxproj gets an object here, so any other project, a C# one included,
                // gives null, unlike Visual Studio, which returns a VSProject from VSLangProj for
                // a C# project.
                if (vc == null && !IsFolder && FullPath.EndsWith(".vcxproj", StringComparison.OrdinalIgnoreCase))
                    vc = DevEnvStandIn.Vc.VcModel.CreateProject(P, FullPath);
                return vc;
            }
        }
        public DTE DTE => Shell.Dte;
        /// <summary>
        /// Nothing is written to disk here; the only effect is that Saved becomes true, unlike
        /// Visual Studio, where Project.Save writes the project file.
        /// </summary>
        public void Save(string file) => Saved = true;
    }

    public class ItemImpl : Obj
    {
        public string Name { get; set; }
        public string Kind, Path; // Path: full, Windows form ("" for a solution folder's sub-project item)
        public ProjectImpl Owner, Sub;
        public List<ItemImpl> Children = new List<ItemImpl>();
        public bool Saved { get; set; } = true;

        public short FileCount => (short)(Sub != null ? 0 : 1);
        public string FileNames(short index) => index == 1 && Sub == null ? Path : throw new ArgumentException("index");
        public ProjectItems ProjectItems => Coll.Make(Children.Select(i => i.Proxy), o => ((ProjectItem)o).Name, Proxy);
        public Project SubProject => (Project)Sub?.Proxy;
        public Project ContainingProject => Owner.P;
        public object Object
        {
            get
            {
                // A file in a project that is not C++ gives null here, unlike Visual Studio, which
                // gives a C# file a VSProjectItem.
                var vc = Sub == null ? Owner.Object : null;
                if (vc != null && Kind == SolutionModel.FileKind) return DevEnvStandIn.Vc.VcModel.CreateFile(vc, Path);
                return Sub?.Proxy;
            }
        }
        public DTE DTE => Shell.Dte;
    }

    /// <summary>The open solution: projects, folders and configurations from the .sln file.</summary>
    public class SolutionModel
    {
        public const string FolderKind = "{2150E333-8FDC-42A3-9474-1A3956D46DE8}";
        public const string FileKind = "{6BB5F8EE-4483-11D3-8BCF-00C04F8EC28C}";
        public const string DirKind = "{6BB5F8EF-4483-11D3-8BCF-00C04F8EC28C}";
        public const string SubKind = "{EA6618E8-6E24-4528-94BE-6889FE16485C}";
        public string Path, Dir;
        public List<ProjectImpl> All = new List<ProjectImpl>();
        public List<ProjectImpl> Top = new List<ProjectImpl>();
        public List<string> Configs = new List<string>(); // "Debug|x64"
        public Dictionary<string, string> ActiveCfg = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // "{GUID}.Debug|x86" -> "Debug|Win32"
        public string ProjectCfg(ProjectImpl p, string cfg) => ActiveCfg.TryGetValue(p.Guid + "." + cfg, out var c) ? c : cfg;

        public static SolutionModel Read(string path)
        {
            var m = new SolutionModel { Path = Win.Path(System.IO.Path.GetFullPath(Win.Local(path))) };
            m.Dir = m.Path.Substring(0, m.Path.LastIndexOf('\\'));
            // A project file opened on its own gets a solution that was never saved: it has no file name yet.
            string file = m.Path.Substring(m.Dir.Length + 1), kind = file.EndsWith(".vcxproj") ? "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}" : "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
            bool sln = file.EndsWith(".sln", StringComparison.OrdinalIgnoreCase);
            var lines = sln ? File.ReadAllLines(Win.Local(m.Path))
                : new[] { "Project(\"" + kind + "\") = \"" + System.IO.Path.GetFileNameWithoutExtension(file) + "\", \"" + file + "\", \"{" + System.Guid.NewGuid() + "}\"" };
            if (!sln) m.Path = "";
            var proj = new Regex("^Project\\(\"(\\{[^}]+\\})\"\\)\\s*=\\s*\"([^\"]*)\",\\s*\"([^\"]*)\",\\s*\"(\\{[^}]+\\})\"");
            var pair = new Regex("^\\s*(\\S[^=]*?)\\s*=\\s*(.*?)\\s*$");
            var nested = new List<KeyValuePair<string, string>>();
            string section = null;
            foreach (var l in lines)
            {
                var pm = proj.Match(l);
                if (pm.Success)
                {
                    var p = new ProjectImpl { Kind = pm.Groups[1].Value.ToUpperInvariant(), Name = pm.Groups[2].Value, Guid = pm.Groups[4].Value.ToUpperInvariant() };
                    string rel = pm.Groups[3].Value.Replace('/', '\\');
                    if (p.IsFolder) p.Unique = p.Guid; // Visual Studio gives a folder a GUID-like unique name
                    else { p.Unique = rel; p.FullPath = Win.Path(System.IO.Path.GetFullPath(Win.Local(m.Dir + "\\" + rel))); }
                    m.All.Add(p);
                    continue;
                }
                var t = l.Trim();
                if (t.StartsWith("GlobalSection(")) { section = t.Substring(14, t.IndexOf(')') - 14); continue; }
                if (t == "EndGlobalSection") { section = null; continue; }
                var kv = pair.Match(l);
                if (!kv.Success) continue;
                if (section == "SolutionConfigurationPlatforms") { if (!m.Configs.Contains(kv.Groups[1].Value)) m.Configs.Add(kv.Groups[1].Value); }
                else if (section == "ProjectConfigurationPlatforms" && kv.Groups[1].Value.EndsWith(".ActiveCfg")) m.ActiveCfg[kv.Groups[1].Value.Substring(0, kv.Groups[1].Value.Length - 10)] = kv.Groups[2].Value;
                else if (section == "NestedProjects") nested.Add(new KeyValuePair<string, string>(kv.Groups[1].Value.ToUpperInvariant(), kv.Groups[2].Value.ToUpperInvariant()));
            }
            foreach (var p in m.All) Px.Make<Project>(p);
            var parentOf = nested.ToDictionary(k => k.Key, k => k.Value);
            foreach (var p in m.All)
            {
                string parent;
                if (parentOf.TryGetValue(p.Guid, out parent) && m.All.Any(f => f.Guid == parent))
                {
                    var folder = m.All.First(f => f.Guid == parent);
                    var it = new ItemImpl { Name = p.Name, Kind = SubKind, Path = "", Owner = folder, Sub = p };
                    Px.Make<ProjectItem>(it);
                    p.ParentItem = it;
                    folder.Items.Add(it);
                }
                else m.Top.Add(p);
                if (!p.IsFolder) ReadItems(p);
            }
            if (m.Configs.Count == 0) m.Configs.Add("Debug|Any CPU");
            return m;
        }

        static readonly string[] ItemTypes = { "ClCompile", "ClInclude", "Compile", "None", "Content", "ResourceCompile", "EmbeddedResource", "Text", "Image", "CustomBuild", "Page", "Midl", "Natvis" };

        /// <summary>The project file's items, in folders as Solution Explorer shows them.</summary>
        static void ReadItems(ProjectImpl p)
        {
            var files = new List<string>();
            string local = Win.Local(p.FullPath), dir = System.IO.Path.GetDirectoryName(local);
            try
            {
                var doc = XDocument.Load(local);
                foreach (var e in doc.Descendants().Where(e => ItemTypes.Contains(e.Name.LocalName)))
                {
                    var inc = (string)e.Attribute("Include");
                    // Includes that use a wildcard or an MSBuild property are dropped, not
                    // expanded, unlike Visual Studio, whose project system evaluates them through
                    // MSBuild.
                    if (inc != null && !inc.Contains("*") && !inc.Contains("$(")) files.Add(inc.Replace('/', '\\'));
                }
                bool sdk = doc.Root?.Attribute("Sdk") != null;
                // Unlike MSBuild's default globs for an SDK-style project, this adds only .cs
                // files, only when the project lists no .cs file itself, and skips only bin and
                // obj at the project's top level.
                if (sdk && local.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase) && !files.Any(f => f.EndsWith(".cs")))
                    files.AddRange(Directory.GetFiles(dir, "*.cs", SearchOption.AllDirectories)
                        .Select(f => f.Substring(dir.Length + 1).Replace('/', '\\'))
                        .Where(f => !f.StartsWith("bin\\") && !f.StartsWith("obj\\")).OrderBy(f => f));
            }
            catch (Exception e) { Shell.Report("Reading " + p.FullPath, e); }
            string wdir = Win.Path(dir);
            foreach (var f in files.Distinct())
            {
                var parts = f.StartsWith("..") ? new[] { System.IO.Path.GetFileName(Win.Local(f)) } : f.Split('\\');
                List<ItemImpl> level = p.Items;
                string folderPath = wdir;
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    folderPath += "\\" + parts[i];
                    var fd = level.FirstOrDefault(x => x.Kind == DirKind && x.Name == parts[i]);
                    if (fd == null)
                    {
                        fd = new ItemImpl { Name = parts[i], Kind = DirKind, Path = folderPath + "\\", Owner = p };
                        Px.Make<ProjectItem>(fd);
                        level.Add(fd);
                    }
                    level = fd.Children;
                }
                var full = Win.Path(System.IO.Path.GetFullPath(System.IO.Path.Combine(dir, Win.Local(f))));
                var it = new ItemImpl { Name = parts[parts.Length - 1], Kind = FileKind, Path = full, Owner = p };
                Px.Make<ProjectItem>(it);
                level.Add(it);
            }
        }
    }
}
