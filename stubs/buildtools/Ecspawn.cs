// Stand-in for ecspawn.exe: "ecspawn <event handle> <batch file>" carries out the batch file the
// add-in writes (@echo off, rem, set, cd /D, command lines) the way cmd would, passes the commands'
// output through and stops the running command when the event is signalled.
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

static class Ecspawn
{
    public static int Run(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: ecspawn <event handle> <batch file>");
            return 1;
        }
        int code = 0;
        foreach (string raw in File.ReadAllLines(args[1].Replace('\\', '/'), Encoding.Default))
        {
            // %NAME% is replaced as in a batch file: by the value, or by nothing when unset.
            string line = Regex.Replace(raw, @"%%|%([^%\s]+)%",
                m => m.Value == "%%" ? "%" : Environment.GetEnvironmentVariable(m.Groups[1].Value) ?? "").Trim();
            string word = line.Split(' ')[0].ToLowerInvariant();
            if (line.Length == 0 || word == "rem" || word == "@echo" || word == "echo")
                continue;
            if (word == "set")
            {
                int eq = line.IndexOf('=');
                if (eq > 4)
                    Environment.SetEnvironmentVariable(line.Substring(4, eq - 4).Trim(), line.Substring(eq + 1));
                continue;
            }
            if (word == "cd" || word == "chdir")
            {
                string dir = Regex.Replace(line.Substring(word.Length).Trim(), "^/d ", "", RegexOptions.IgnoreCase);
                Directory.SetCurrentDirectory(dir.Trim().Trim('"').Replace('\\', '/'));
                continue;
            }
            if (Tools.Signalled(args[0]))
                break;
            bool stopped;
            code = Tools.Run(Tools.Split(line), args[0], 5000, null, out stopped);
            if (stopped)
                break;
        }
        return code;
    }
}
