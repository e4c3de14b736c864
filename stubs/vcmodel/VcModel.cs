// Stands in for Visual Studio's C++ project model (VCProjectEngine): VCProject, VCConfiguration, VCPlatform, the
// tools, VCFile and VCFileConfiguration, read straight from a .vcxproj with XmlDocument (no MSBuild evaluation:
// conditions on Configuration|Platform, the project's own PropertyGroups/ItemDefinitionGroups/items, plain $(...)
// text expansion). Each object is a DispatchProxy over one VCProjectEngine interface; unlisted members throw.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using EnvDTE;
using IOPath = System.IO.Path;
using static System.StringComparison;
using Microsoft.VisualStudio.VCProjectEngine;

namespace DevEnvStandIn.Vc
{
    public static class VcModel
    {
        // The object for Project.Object of a .vcxproj (a VCProject). vcxprojPath is the full path, Windows
        // or Unix form; SolutionDir comes from dteProject.DTE.Solution.FullName (else the project's folder).
        public static object CreateProject(Project dteProject, string vcxprojPath)
        {
            return new VcProj(dteProject, vcxprojPath).Proxy;
        }

        // The object for ProjectItem.Object (a VCFile): filePath as the .vcxproj's Include names it
        // (relative to the project folder) or a full path. Null when the project lists no such item.
        public static object CreateFile(object vcProject, string filePath)
        {
            var p = (VcProj)((VcPx)vcProject).Tag;
            string full = p.Abs(filePath);
            VcItem it = p.Items.FirstOrDefault(i => string.Equals(i.Full, full, OrdinalIgnoreCase));
            return it == null ? null : (it.Proxy ?? (it.Proxy = p.MakeFile(it)));
        }
    }

    // One proxy per object; Impl answers a member by name (get_ stripped), or returns None.
    public class VcPx : DispatchProxy
    {
        internal static readonly object None = new object();
        internal Func<string, object[], object> Impl;
        internal bool Defaults;   // tools: getters not answered give "" or the type's default
        internal object Tag;

        protected override object Invoke(MethodInfo m, object[] a)
        {
            string n = m.Name.StartsWith("get_") ? m.Name.Substring(4) : m.Name;
            object r = Impl(n, a ?? new object[0]);
            Type rt = m.ReturnType;
            if (r == None)
            {
                if (!Defaults || !m.Name.StartsWith("get_"))
                    throw new NotImplementedException(m.DeclaringType.Name + "." + m.Name + " is not part of the C++ project stand-in");
                // A tool getter for a setting the project does not write gives "" or the type's
                // zero value here, not the default Visual Studio would report from its own
                // property sheets.
                r = rt == typeof(string) ? "" : null;
            }
            if (r is string s && rt != typeof(string) && rt != typeof(object))
                r = rt == typeof(bool) ? (object)s.Trim().Equals("true", OrdinalIgnoreCase) : null;
            return r == null && rt.IsValueType && rt != typeof(void) ? Activator.CreateInstance(rt) : r;
        }

        internal static object Make(Type t, object tag, Func<string, object[], object> impl, bool defaults = false)
        {
            var p = (VcPx)typeof(DispatchProxy).GetMethod("Create").MakeGenericMethod(t, typeof(VcPx)).Invoke(null, null);
            p.Impl = impl; p.Defaults = defaults; p.Tag = tag;
            return p;
        }

        // An IVCCollection: Item(name) case-insensitively or Item(1-based index), Count, enumeration.
        internal static object Coll(IEnumerable<KeyValuePair<string, object>> items)
        {
            var l = items.ToList();
            return Make(typeof(IVCCollection), l, (n, a) =>
            {
                switch (n)
                {
                    case "Count": return l.Count;
                    case "GetEnumerator": return l.Select(x => x.Value).ToList().GetEnumerator();
                    case "Item":
                        if (a[0] is string s)
                            return l.FirstOrDefault(x => string.Equals(x.Key, s, OrdinalIgnoreCase)).Value;
                        int i = Convert.ToInt32(a[0]);
                        return i >= 1 && i <= l.Count ? l[i - 1].Value : null;
                }
                return None;
            });
        }
    }

    // A tool kind: its interface, the .vcxproj element holding its settings, and member names that
    // differ from the element's metadata names.
    class Kind
    {
        public Type T; public string Item; public Dictionary<string, string> Alias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Kind(Type t, string item, string alias)
        {
            T = t; Item = item;
            foreach (string kv in alias.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                Alias[kv.Split('=')[0]] = kv.Split('=')[1];
        }
        const string Cmd = "CommandLine=Command";
        public static readonly Kind
            Cl = new Kind(typeof(VCCLCompilerTool), "ClCompile", "PrecompiledHeaderThrough=PrecompiledHeaderFile,PrecompiledHeaderFile=PrecompiledHeaderOutputFile,ObjectFile=ObjectFileName"),
            Link = new Kind(typeof(VCLinkerTool), "Link", ""),
            Lib = new Kind(typeof(VCLibrarianTool), "Lib", ""),
            Rc = new Kind(typeof(VCResourceCompilerTool), "ResourceCompile", ""),
            Midl = new Kind(typeof(VCMidlTool), "Midl", ""),
            Manifest = new Kind(typeof(VCManifestTool), "Manifest", ""),
            Step = new Kind(typeof(VCCustomBuildTool), "CustomBuildStep", "AdditionalDependencies=Inputs," + Cmd),
            Custom = new Kind(typeof(VCCustomBuildTool), "CustomBuild", "AdditionalDependencies=AdditionalInputs," + Cmd),
            PreBuild = new Kind(typeof(VCPreBuildEventTool), "PreBuildEvent", Cmd),
            PreLink = new Kind(typeof(VCPreLinkEventTool), "PreLinkEvent", Cmd),
            PostBuild = new Kind(typeof(VCPostBuildEventTool), "PostBuildEvent", Cmd),
            Bsc = new Kind(typeof(VCBscMakeTool), "Bscmake", ""),
            Xdc = new Kind(typeof(VCXDCMakeTool), "Xdcmake", "OutputDocumentFile=OutputFile"),
            NMake = new Kind(typeof(VCNMakeTool), null, "");

        // The tool a file's item type is built with (none for headers and the like).
        public static Kind ForItem(string type)
        {
            return new[] { Cl, Rc, Custom, Midl, Manifest }.FirstOrDefault(k => k.Item.Equals(type, OrdinalIgnoreCase));
        }
    }

    class VcItem
    {
        public string Type, Include, Full;
        public XmlElement El;
        public object Proxy;
    }

    class VcProj
    {
        public readonly Project Dte;
        public readonly string Path, Dir, Stem;   // Windows form; Dir ends with '\'
        public readonly List<VcCfg> Cfgs = new List<VcCfg>();
        public readonly List<VcItem> Items = new List<VcItem>();
        public readonly XmlElement Root;
        public readonly object Proxy, Configs, Platforms;
        string mSlnDir;

        public VcProj(Project dte, string path)
        {
            Dte = dte;
            Path = path.Replace('/', '\\');
            Dir = Path.Substring(0, Path.LastIndexOf('\\') + 1);
            Stem = IOPath.GetFileNameWithoutExtension(Path.Substring(Dir.Length));
            var doc = new XmlDocument();
            using (var s = File.OpenRead(Local(Path))) doc.Load(s);
            Root = doc.DocumentElement;
            foreach (XmlElement g in Kids(Root, "ItemGroup"))
                foreach (XmlElement e in Kids(g, null))
                {
                    string inc = e.GetAttribute("Include");
                    if (e.LocalName == "ProjectConfiguration")
                    {
                        if (inc.Contains('|')) Cfgs.Add(new VcCfg(this, inc.Split('|')[0], inc.Split('|')[1]));
                    }
                    else
                        foreach (string one in inc.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                            Items.Add(new VcItem { Type = e.LocalName, Include = one.Trim(), Full = Abs(one.Trim()), El = e });
                }
            Proxy = VcPx.Make(typeof(VCProject), this, Member);
            Configs = VcPx.Coll(Cfgs.Select(c => new KeyValuePair<string, object>(c.Name, c.Proxy)));
            Platforms = VcPx.Coll(Cfgs.Select(c => c.Platform).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(p => new KeyValuePair<string, object>(p, MakePlatform(p))));
        }

        // The path this machine opens: backslashes become '/' where that is the separator.
        public static string Local(string p)
        {
            return IOPath.DirectorySeparatorChar == '/' ? p.Replace('\\', '/') : p;
        }

        public static IEnumerable<XmlElement> Kids(XmlNode n, string name)
        {
            return n.ChildNodes.OfType<XmlElement>().Where(e => name == null || e.LocalName == name);
        }

        public string SolutionDir
        {
            get
            {
                if (mSlnDir != null) return mSlnDir;
                string sln = SolutionPath.Replace('/', '\\');   // kept once the solution is known
                return sln.Contains('\\') ? (mSlnDir = sln.Substring(0, sln.LastIndexOf('\\') + 1)) : Dir;
            }
        }

        public string SolutionPath
        {
            get { try { return Dte?.DTE?.Solution?.FullName ?? ""; } catch (Exception) { return ""; } }
        }

        // A Windows path made absolute against the project folder, with "." and ".." resolved.
        public string Abs(string p)
        {
            p = p.Replace('/', '\\');
            if (!(p.StartsWith("\\") || Regex.IsMatch(p, @"^[A-Za-z]:"))) p = Dir + p;
            var parts = new List<string>();
            string[] segs = p.Split('\\');
            for (int i = 0; i < segs.Length; i++)
            {
                string s = segs[i];
                if (i == 0) parts.Add(s);                     // "" (rooted) or "C:"
                else if (s == ".." && parts.Count > 1) parts.RemoveAt(parts.Count - 1);
                else if (s != "" && s != "." && s != "..") parts.Add(s);
            }
            string r = (p.StartsWith("\\\\") ? "\\" : "") + string.Join("\\", parts);
            return p.EndsWith("\\") && !r.EndsWith("\\") ? r + "\\" : r;
        }

        // The configuration the Platforms entry answers for: the active one (SolutionContexts.Item(1),
        // as the add-in's helper reads it) when it is of that platform, else the first of that platform.
        VcCfg CfgFor(string platform)
        {
            string active = null;
            try { active = Dte.DTE.Solution.SolutionBuild.ActiveConfiguration.SolutionContexts.Item(1).ConfigurationName; }
            catch (Exception) { }
            var mine = Cfgs.Where(c => c.Platform.Equals(platform, OrdinalIgnoreCase));
            return mine.FirstOrDefault(c => c.Config.Equals(active ?? "", OrdinalIgnoreCase)) ?? mine.First();
        }

        object MakePlatform(string name)
        {
            return VcPx.Make(typeof(VCPlatform), this, (n, a) =>
            {
                if (n == "Name") return name;
                if (n == "Evaluate") return CfgFor(name).Eval((string)a[0], null);
                // VC++ Directories: IncludeDirectories from IncludePath, LibraryDirectories from LibraryPath, ...
                if (n.EndsWith("Directories")) return CfgFor(name).Raw(n.Replace("Directories", "Path")) ?? "";
                return VcPx.None;
            });
        }

        object Member(string n, object[] a)
        {
            switch (n)
            {
                case "Name": case "ItemName": return Stem;
                case "ProjectDirectory": return Dir;
                case "ProjectFile": return Path;
                case "Kind": return "VCProject";
                case "Configurations": return Configs;
                case "Platforms": return Platforms;
                case "project": return Proxy;
            }
            return VcPx.None;
        }

        public object MakeFile(VcItem it)
        {
            object file = null;
            object confs = VcPx.Coll(Cfgs.Select(c => new KeyValuePair<string, object>(c.Name, c.MakeFileConfig(it, () => file))));
            string name = it.Full.Substring(it.Full.LastIndexOf('\\') + 1);
            return file = VcPx.Make(typeof(VCFile), it, (n, a) =>
            {
                switch (n)
                {
                    case "Name": case "ItemName": return name;
                    case "FullPath": return it.Full;
                    case "RelativePath": case "UnexpandedRelativePath": return it.Include;
                    case "Extension": return IOPath.GetExtension(name);
                    case "ItemType": return it.Type;
                    case "Kind": return "VCFile";
                    case "FileConfigurations": return confs;
                    case "project": case "Parent": return Proxy;
                }
                return VcPx.None;
            });
        }
    }

    // One Configuration|Platform: the project's properties and item definitions that apply to it.
    class VcCfg
    {
        readonly VcProj P;
        public readonly string Config, Platform, Name;
        readonly Dictionary<string, string> Props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Dictionary<string, string>> Defs = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        public readonly object Proxy;
        object mTools;

        public VcCfg(VcProj p, string config, string platform)
        {
            P = p; Config = config; Platform = platform; Name = config + "|" + platform;
            foreach (XmlElement g in VcProj.Kids(p.Root, null).Where(Cond))
            {
                if (g.LocalName == "PropertyGroup")
                    foreach (XmlElement e in VcProj.Kids(g, null).Where(Cond))
                        Props[e.LocalName] = Self(e.InnerText.Trim(), @"\$\(", e.LocalName, Raw(e.LocalName));
                else if (g.LocalName == "ItemDefinitionGroup")
                    foreach (XmlElement t in VcProj.Kids(g, null).Where(Cond))
                        SetMeta(Defs.TryGetValue(t.LocalName, out var d) ? d : (Defs[t.LocalName] = Meta(null)), t);
            }
            Proxy = VcPx.Make(typeof(VCConfiguration), this, Member);
        }

        // "$(X)" inside X's own value (or "%(X)" inside metadata X) means the earlier value, as in MSBuild.
        static string Self(string v, string open, string name, string before)
        {
            v = Regex.Replace(v, open + Regex.Escape(name) + @"\)", (before ?? "").Replace("$", "$$"), RegexOptions.IgnoreCase);
            return Regex.Replace(v, ";;+", ";").Trim(';');
        }

        static Dictionary<string, string> Meta(Dictionary<string, string> from)
        {
            return from == null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(from, StringComparer.OrdinalIgnoreCase);
        }

        void SetMeta(Dictionary<string, string> d, XmlElement owner)
        {
            foreach (XmlElement m in VcProj.Kids(owner, null).Where(Cond))
                d[m.LocalName] = Self(m.InnerText.Trim(), "%\\(", m.LocalName, d.TryGetValue(m.LocalName, out var old) ? old : "");
        }

        // An element's Condition for this configuration: ==/!= of expanded, unquoted text, joined by
        // and/or (no parentheses); anything else (Exists(...)) counts as true.
        public bool Cond(XmlElement e)
        {
            string c = e.GetAttribute("Condition");
            if (c.Trim().Length == 0) return true;
            return Regex.Split(c, @"\s+or\s+", RegexOptions.IgnoreCase).Any(o =>
                Regex.Split(o, @"\s+and\s+", RegexOptions.IgnoreCase).All(t =>
                {
                    Match m = Regex.Match(t.Trim(' ', '(', ')'), "^(.*?)(==|!=)(.*)$");
                    if (!m.Success) return true;
                    bool eq = string.Equals(Eval(m.Groups[1].Value, null).Trim().Trim('\'').Trim(),
                        Eval(m.Groups[3].Value, null).Trim().Trim('\'').Trim(), OrdinalIgnoreCase);
                    return eq == (m.Groups[2].Value == "==");
                }));
        }

        static string Slash(string s) => s.Length == 0 || s.EndsWith("\\") || s.EndsWith("/") ? s : s + "\\";

        // A property's text as written (macros unexpanded), or Visual Studio's default, or null.
        public string Raw(string n)
        {
            if (Props.TryGetValue(n, out string v))
                return n.Equals("OutDir", OrdinalIgnoreCase) || n.Equals("IntDir", OrdinalIgnoreCase) ? Slash(v) : v;
            bool win32 = Platform.Equals("Win32", OrdinalIgnoreCase);
            switch (n.ToLowerInvariant())
            {
                case "outdir": return win32 ? "$(SolutionDir)$(Configuration)\\" : "$(SolutionDir)$(Platform)\\$(Configuration)\\";
                case "intdir": return win32 ? "$(Configuration)\\" : "$(Platform)\\$(Configuration)\\";
                case "targetname": return "$(ProjectName)";
                case "targetext":
                    string t = Raw("ConfigurationType") ?? "";
                    return t == "StaticLibrary" ? ".lib" : t == "DynamicLibrary" ? ".dll" : ".exe";
            }
            return null;
        }

        // A macro's value for this configuration (and file): Configuration/Platform, then the project's
        // properties, then Visual Studio's macros, then the environment; unknown ones give "" as in MSBuild.
        string Lookup(string n, VcItem f)
        {
            string fp = f?.Full ?? "";
            switch (n.ToLowerInvariant())
            {
                case "configuration": case "configurationname": return Config;
                case "platform": case "platformname": return Platform;
            }
            string r = Raw(n);
            if (r != null) return r;
            switch (n.ToLowerInvariant())
            {
                case "projectdir": case "msbuildthisfiledirectory": case "msbuildprojectdirectory":
                    return n.StartsWith("MSBuildP", OrdinalIgnoreCase) ? P.Dir.TrimEnd('\\') : P.Dir;
                case "projectname": case "msbuildprojectname": return P.Stem;
                case "projectpath": case "msbuildprojectfullpath": return P.Path;
                case "projectfilename": case "msbuildprojectfile": return P.Path.Substring(P.Dir.Length);
                case "projectext": return IOPath.GetExtension(P.Path);
                case "solutiondir": return P.SolutionDir;
                case "solutionpath": return P.SolutionPath;
                case "solutionfilename": return P.SolutionPath.Substring(P.SolutionPath.LastIndexOf('\\') + 1);
                case "solutionname": return IOPath.GetFileNameWithoutExtension(Lookup("SolutionFileName", null));
                case "targetdir": return Slash(P.Abs(Eval("$(OutDir)", null)));
                case "targetpath": return "$(TargetDir)$(TargetName)$(TargetExt)";
                case "targetfilename": return "$(TargetName)$(TargetExt)";
                case "inputpath": return fp;
                case "inputdir": return f == null ? "" : fp.Substring(0, fp.LastIndexOf('\\') + 1);
                case "inputfilename": return fp.Substring(fp.LastIndexOf('\\') + 1);
                case "inputname": return IOPath.GetFileNameWithoutExtension(Lookup("InputFileName", f));
                case "inputext": return IOPath.GetExtension(fp);
            }
            return Environment.GetEnvironmentVariable(n) ?? "";
        }

        // Plain textual expansion of $(...), repeated until none is left (at most 20 rounds); for a
        // file also %(FullPath), %(Identity), %(Filename), %(Extension), %(RelativeDir).
        public string Eval(string s, VcItem f)
        {
            if (s == null) return null;
            for (int i = 0; i < 20 && s.Contains("$("); i++)
            {
                // Properties are expanded when read, not in file order. A property that uses one
                // defined further down gets that one's final value here, whereas MSBuild would
                // still see the later one as undefined, that is, empty.
                string t = Regex.Replace(s, @"\$\(([A-Za-z_][\w.]*)\)", m => Lookup(m.Groups[1].Value, f));
                if (t == s) break;
                s = t;
            }
            if (f == null) return s;
            return Regex.Replace(s, @"%\((\w+)\)", m =>
            {
                switch (m.Groups[1].Value.ToLowerInvariant())
                {
                    case "fullpath": return f.Full;
                    case "identity": return f.Include;
                    case "filename": return IOPath.GetFileNameWithoutExtension(f.Full);
                    case "extension": return IOPath.GetExtension(f.Full);
                    case "relativedir": return f.Include.Substring(0, f.Include.LastIndexOf('\\') + 1);
                }
                return m.Value;
            });
        }

        object MakeTool(Kind k, Dictionary<string, string> meta)
        {
            return VcPx.Make(k.T, k, (n, a) =>
            {
                if (n == "ToolName" || n == "ToolKind") return k.T.Name;
                return meta.TryGetValue(k.Alias.TryGetValue(n, out string m) ? m : n, out string v) ? v : VcPx.None;
            }, true);
        }

        object Tool(Kind k)
        {
            if (k.Item != null) return MakeTool(k, Defs.TryGetValue(k.Item, out var d) ? d : Meta(null));
            var nm = Meta(null);   // NMake: the NMake* properties
            foreach (var kv in Props.Where(x => x.Key.StartsWith("NMake", OrdinalIgnoreCase)))
                nm[kv.Key.Substring(5)] = kv.Value;
            return MakeTool(k, nm);
        }

        // The tools of a configuration, by its ConfigurationType, keyed by interface name.
        object Tools()
        {
            string t = Raw("ConfigurationType") ?? "Application";
            Kind[] ks = t == "Makefile" ? new[] { Kind.NMake }
                : t == "Utility" ? new[] { Kind.Step, Kind.PreBuild, Kind.PostBuild }
                : new[] { Kind.Cl, Kind.Step, Kind.Midl, Kind.Rc, Kind.PreBuild, Kind.PreLink,
                          t == "StaticLibrary" ? Kind.Lib : Kind.Link, Kind.Manifest, Kind.Xdc, Kind.Bsc, Kind.PostBuild };
            return VcPx.Coll(ks.Where(k => !(k == Kind.Manifest && t == "StaticLibrary"))
                .Select(k => new KeyValuePair<string, object>(k.T.Name, Tool(k))));
        }

        object Member(string n, object[] a)
        {
            switch (n)
            {
                case "Name": return Name;
                case "ConfigurationName": return Config;
                case "Platform": return ((IVCCollection)P.Platforms).Item(Platform);
                case "Tools": return mTools ?? (mTools = Tools());
                case "Evaluate": return Eval((string)a[0], null);
                case "GetEvaluatedPropertyValue": return Eval("$(" + a[0] + ")", null);
                case "OutputDirectory": return Raw("OutDir");
                case "IntermediateDirectory": return Raw("IntDir");
                case "PrimaryOutput": return Eval("$(TargetPath)", null);
                case "BuildLogFile": return Defs.TryGetValue("BuildLog", out var b) && b.TryGetValue("Path", out var l) ? l : "$(IntDir)$(MSBuildProjectName).log";
                case "project": return P.Proxy;
                case "MatchName": return string.Equals((string)a[0], Name, OrdinalIgnoreCase);
            }
            return VcPx.None;
        }

        // A file in this configuration: excluded when its item (or group) condition fails or its
        // ExcludedFromBuild metadata is true; its tool holds the configuration's values overlaid with the item's.
        public object MakeFileConfig(VcItem it, Func<object> file)
        {
            Kind k = Kind.ForItem(it.Type);
            var meta = Meta(Defs.TryGetValue(it.Type, out var d) ? d : null);
            SetMeta(meta, it.El);
            bool excluded = !Cond(it.El) || !Cond((XmlElement)it.El.ParentNode)
                || (meta.TryGetValue("ExcludedFromBuild", out string x) && x.Equals("true", OrdinalIgnoreCase));
            object tool = k == null ? null : MakeTool(k, meta);
            return VcPx.Make(typeof(VCFileConfiguration), it, (n, a) =>
            {
                switch (n)
                {
                    case "Name": return Name;
                    case "ExcludedFromBuild": return excluded;
                    case "Tool": return tool;
                    case "Evaluate": return Eval((string)a[0], it);
                    case "File": case "Parent": return file();
                    case "ProjectConfiguration": return Proxy;
                    case "MatchName": return string.Equals((string)a[0], Name, OrdinalIgnoreCase);
                }
                return VcPx.None;
            });
        }
    }
}
