/*
 * Exercises root-folder bookkeeping inside a scratch folder whose subfolders carry drive-like
 * names. The constructor points the system and program folder variables into that scratch folder,
 * so the exclusion rules compare against those subfolders. Each test adds directories to a
 * RootHandler or Virtualizer and then compares the semicolon-joined expansion in its plain form
 * and its labelled display form.
 */
using System;
using System.IO;
using Xunit;

namespace GalneNia.Tests
{
    public class RootHandlerTests
    {
        /// <summary>
        /// Created once for the class; only these folders and their parents are created, and every
        /// path below resolves inside it.
        /// </summary>
        static readonly string s_Scratch = TestSupport.MakeScratch(@"C:\src", @"C:\src\lib", @"C:\other",
            @"C:\Windows\System32", @"C:\Program Files\Tool");

        static string In(string name)
        {
            return Path.Combine(s_Scratch, name);
        }

        public RootHandlerTests()
        {
            TestSupport.EnsureLogger();
            // xUnit builds a new instance for each test, so these variables are set again before
            // every test, including PROGRAMW6432 after the last test clears it.
            Environment.SetEnvironmentVariable("PROGRAMFILES", In(@"C:\Program Files"));
            Environment.SetEnvironmentVariable("PROGRAMW6432", In(@"C:\Program Files"));
            Environment.SetEnvironmentVariable("ALLUSERSPROFILE", In(@"C:\ProgramData"));
            Environment.SetEnvironmentVariable("PROGRAMFILES(x86)", In(@"C:\Program Files (x86)"));
            Environment.SetEnvironmentVariable("SYSTEMROOT", In(@"C:\Windows"));
        }

        [Fact]
        public void NewRootsMergeWithTheOnesTheyCoverOrAreCoveredBy()
        {
            RootHandler roots = new RootHandler(false, "");
            // Lib is added first and then covered by Solution, and Library repeats it; the
            // expected output keeps one entry for src, labelled Solution.
            roots.AddRootDir("Include", s_Scratch, @"C:\src\lib");
            roots.AddRootDir("Solution", s_Scratch, @"C:\src");
            roots.AddRootDir("Library", s_Scratch, @"C:\src\lib");
            // Only C:\other was created, not its bin\Debug child; the expansion lists C:\other\
            // while the display keeps the requested path after "OutDir was".
            roots.AddRootDir("OutDir", s_Scratch, @"C:\other\bin\Debug");
            // An empty base with a path that has no drive produces no entry in either form.
            roots.AddRootDir("Relative", "", "no-drive-here");

            Assert.Equal(In(@"C:\src\") + ";" + In(@"C:\other\") + ";", roots.ExpandRoots());
            Assert.Equal(In(@"C:\src\") + " (Solution);" + In(@"C:\other\") + " (OutDir was " + In(@"C:\other\bin\Debug") + ");",
                roots.ExpandRoots(true));
        }

        [Fact]
        public void SystemAndProgramFoldersAreExcludedAndInitialRootsAreNotDisplayed()
        {
            // A root given to the constructor is expanded but not displayed, so the labelled
            // string below is empty.
            RootHandler roots = new RootHandler(false, In(@"C:\src"));
            // System32 lies under SYSTEMROOT and Tool under the program folders, so with false
            // neither is kept.
            roots.AddRootDir("Windows", s_Scratch, @"C:\Windows\System32");
            roots.AddRootDir("Tool", s_Scratch, @"C:\Program Files\Tool");
            Assert.Equal(In(@"C:\src\") + ";", roots.ExpandRoots());
            Assert.Equal("", roots.ExpandRoots(true));

            // With true, Tool under the program folders is kept, but the folder under SYSTEMROOT
            // is still left out.
            RootHandler allowing = new RootHandler(true, "");
            allowing.AddRootDir("Windows", s_Scratch, @"C:\Windows\System32");
            allowing.AddRootDir("Tool", s_Scratch, @"C:\Program Files\Tool");
            Assert.Equal(In(@"C:\Program Files\Tool\") + ";", allowing.ExpandRoots());

            // A folder variable this machine does not set excludes nothing; the others still apply.
            Environment.SetEnvironmentVariable("PROGRAMW6432", null);
            // PROGRAMFILES still points at the same folder, so Tool stays excluded.
            RootHandler unset = new RootHandler(false, "");
            unset.AddRootDir("Tool", s_Scratch, @"C:\Program Files\Tool");
            Assert.Equal("", unset.ExpandRoots());
        }

        [Fact]
        public void VirtualizerKeepsRootsAndListsEachRegistryRootOnce()
        {
            const string sdkKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Microsoft SDKs\Windows";
            // The empty entry between the two semicolons and the trailing one are dropped, and the
            // SDK key is appended after the given roots.
            Virtualizer virtualizer = new Virtualizer(In(@"C:\src"), @"HKEY_CURRENT_USER\A;;HKEY_CURRENT_USER\B;", "12.0", false);
            Assert.Equal(@"HKEY_CURRENT_USER\A;HKEY_CURRENT_USER\B;" + sdkKey, virtualizer.ExpandRegRoots());
            Assert.StartsWith(In(@"C:\src\") + ";", virtualizer.ExpandRoots());

            // When the SDK key is already among the given roots, it appears once, not twice.
            Assert.Equal(sdkKey, new Virtualizer("", sdkKey, "12.0", false).ExpandRegRoots());
        }
    }
}
