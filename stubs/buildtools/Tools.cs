// Stand-in for the build tools the add-in runs: dispatches on the name it is run as, and holds
// what ecspawn, electrify and the MSBuild launcher share (command-line splitting, running a
// command with its output passed through, watching an event of stubs/native/win32stub.c).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

static class Tools
{
    static int Main(string[] args)
    {
        string name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLowerInvariant();
        try
        {
            switch (name)
            {
                case "ecspawn": return Ecspawn.Run(args);
                case "electrify": return Electrify.Run(args);
                case "msbuild": return MsBuild.Run(args);
                default: // emake, emake_largestack: the add-in only reads their file version
                    Console.Error.WriteLine(name + " " + FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion + ": no cluster here; use electrify");
                    return 1;
            }
        }
        catch (IOException e)
        {
            Console.Error.WriteLine(name + ": " + e.Message);
            return 1;
        }
    }

    /// <summary>Splits a command line the way a Windows program's C runtime does.</summary>
    public static List<string> Split(string s)
    {
        var args = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false, any = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\\')
            {
                int n = 0;
                for (; i < s.Length && s[i] == '\\'; i++) n++;
                if (i < s.Length && s[i] == '"')
                {
                    cur.Append('\\', n / 2);
                    if (n % 2 == 1) cur.Append('"'); else i--;
                }
                else { cur.Append('\\', n); i--; }
                any = true;
            }
            else if (c == '"')
            {
                if (quoted && i + 1 < s.Length && s[i + 1] == '"') { cur.Append('"'); i++; }
                else quoted = !quoted;
                any = true;
            }
            else if ((c == ' ' || c == '\t') && !quoted)
            {
                if (any) args.Add(cur.ToString());
                cur.Clear();
                any = false;
            }
            else { cur.Append(c); any = true; }
        }
        if (any) args.Add(cur.ToString());
        return args;
    }

    public static bool Signalled(string handle)
    {
        try { return handle != null && File.ReadAllText("/tmp/win32stub/h" + handle).StartsWith("1"); }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Runs argv[0] with the other arguments (Mono splits Arguments as a POSIX shell does, so each
    /// is single-quoted), passes its output lines through map to ours, and returns its exit code.
    /// When the event is signalled the command gets grace milliseconds to end, then it and its
    /// children are killed.
    /// </summary>
    public static int Run(List<string> argv, string handle, int grace, Func<string, string> map, out bool stopped)
    {
        stopped = false;
        map = map ?? (s => s);
        var p = new Process();
        p.StartInfo = new ProcessStartInfo(argv[0].Replace('\\', '/'),
            string.Join(" ", argv.Skip(1).Select(a => "'" + a.Replace("'", "'\\''") + "'")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        p.OutputDataReceived += (s, e) => { if (e.Data != null) Console.Out.WriteLine(map(e.Data)); };
        p.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.Error.WriteLine(map(e.Data)); };
        try { p.Start(); }
        catch (Win32Exception)
        {
            Console.Error.WriteLine("'" + argv[0] + "' is not recognized as an internal or external command, operable program or batch file.");
            return 9009;
        }
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        while (!p.WaitForExit(100))
        {
            if (!stopped && Signalled(handle))
            {
                stopped = true;
                if (!p.WaitForExit(grace)) KillTree(p.Id);
            }
        }
        p.WaitForExit();
        return p.ExitCode;
    }

    /// <summary>Kills a process and everything it started (found through /proc).</summary>
    static void KillTree(int root)
    {
        var parent = new Dictionary<int, int>();
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            try
            {
                string stat = File.ReadAllText(dir + "/stat");
                parent[int.Parse(Path.GetFileName(dir))] = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            catch (Exception) { }
        }
        var tree = new List<int> { root };
        for (int i = 0; i < tree.Count; i++)
            tree.AddRange(parent.Where(kv => kv.Value == tree[i]).Select(kv => kv.Key));
        foreach (int pid in tree)
        {
            try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
        }
    }
}
