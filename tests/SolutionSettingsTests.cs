/*
 * Checks how SolutionSettings turns its variable text into set commands, and how its Quote helper
 * trims and wraps arguments.
 */
using System;
using Xunit;

namespace GalneNia.Tests
{
    public class SolutionSettingsTests
    {
        public SolutionSettingsTests()
        {
            TestSupport.EnsureLogger();
        }

        [Fact]
        public void EnvironmentBecomesSetLines()
        {
            SolutionSettings settings = new SolutionSettings();
            Assert.Equal("", settings.GenerateEnvironment());

            // Blank lines vanish and each line is trimmed; lines already starting with set in any
            // case keep their own casing, others get "set " added, and every line ends in
            // Environment.NewLine.
            settings.EnvironmentalVariables = "FOO=1\r\n\r\n  SET BAR=2 \r\nset BAZ=3";
            string nl = Environment.NewLine;
            Assert.Equal("set FOO=1" + nl + "SET BAR=2" + nl + "set BAZ=3" + nl, settings.GenerateEnvironment());
        }

        [Fact]
        public void QuoteWrapsOnlyUnquotedTextWithSpaces()
        {
            Assert.Equal("plain", SolutionSettings.Quote("  plain "));
            Assert.Equal("\"a b\"", SolutionSettings.Quote(" a b "));
            // With true, the added quotes are escaped with backslashes.
            Assert.Equal("\\\"a b\\\"", SolutionSettings.Quote("a b", true));
            Assert.Equal("\"a b\"", SolutionSettings.Quote("\"a b\""));
            // Text that contains both a space and an apostrophe comes back unchanged.
            Assert.Equal("it's here", SolutionSettings.Quote("it's here"));
        }
    }
}
