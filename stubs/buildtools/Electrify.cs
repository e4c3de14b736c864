// Stand-in for electrify.exe, the accelerated build front end. There is no cluster here, so it
// runs the command after "--" on this machine, as it does when no cluster is used: it announces
// the build, passes the output through, writes the annotation file (--emake-annofile, else
// emake.xml) and stops the command when the shutdown event (--emake-shutdown-event-handle) is set.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

static class Electrify
{
    public static int Run(string[] args)
    {
        int sep = Array.IndexOf(args, "--");
        if (sep < 0 || sep == args.Length - 1)
        {
            Console.Error.WriteLine("electrify: no command given after --");
            return 2;
        }
        string anno = "emake.xml", handle = null;
        foreach (string a in args.Take(sep))
        {
            if (a.StartsWith("--emake-annofile=")) anno = a.Substring(17).Trim('"');
            if (a.StartsWith("--emake-shutdown-event-handle=")) handle = a.Substring(30);
        }
        // The words after "--" are one command line again, as Windows hands it on.
        var argv = Tools.Split(string.Join(" ", args.Skip(sep + 1)));
        int id = Process.GetCurrentProcess().Id;
        DateTime start = DateTime.Now;
        Console.WriteLine("Starting build: " + id);
        bool stopped;
        int code = Tools.Run(argv, handle, 0, null, out stopped);
        if (stopped)
            Console.Error.WriteLine("WARNING EC1166: Build " + id + " was stopped: the shutdown event was signalled.");
        try
        {
            new XElement("build", new XAttribute("id", id), new XAttribute("start", start.ToString("s")),
                new XElement("job", new XAttribute("id", "J1"), new XAttribute("type", "local"),
                    new XElement("command", argv.Select(a => new XElement("argv", a))),
                    new XElement("exit", new XAttribute("code", code)),
                    new XElement("timing", new XAttribute("invoked", start.ToString("s")), new XAttribute("completed", DateTime.Now.ToString("s")))))
                .Save(anno.Replace('\\', '/'));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Console.Error.WriteLine("electrify: cannot write the annotation file " + anno + ": " + e.Message);
        }
        Console.WriteLine((stopped ? "Interrupted build: " : "Finished build: ") + id);
        return code;
    }
}
