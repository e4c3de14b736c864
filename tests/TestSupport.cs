using System;
using System.IO;

namespace GalneNia.Tests
{
    /// <summary>
    /// Gives the add-in's code the logger it expects, and a scratch folder whose entries carry a
    /// drive-like name: on this machine "C:\src" is one folder name, so paths keep their
    /// backslashes the way the root rules compare them.
    /// </summary>
    static class TestSupport
    {
        public static void EnsureLogger()
        {
            if (Logger.GetInstance() == null)
            {
                new Logger();
            }
        }

        public static string MakeScratch(params string[] folders)
        {
            string scratch = Path.Combine(Path.GetTempPath(), "galnenia-tests-" + Guid.NewGuid().ToString("N"));
            foreach (string folder in folders)
            {
                Directory.CreateDirectory(Path.Combine(scratch, folder));
            }
            return scratch;
        }
    }
}
