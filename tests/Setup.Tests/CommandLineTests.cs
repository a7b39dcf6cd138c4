/*
 * Checks how CommandLineParser splits key=value arguments into its static MSIOptions and
 * SetupOptions dictionaries and the SharpSetupArguments list, which Helper.IsSilentInstallation
 * then reads. The parser is built only for these side effects, so each test clears the statics
 * first, and parallel runs are turned off because every test class here shares static and registry
 * state.
 */
using System;
using System.Collections.Generic;
using _Talteto.Setup.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Setup.Tests
{
    public class CommandLineTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this reset runs before every test.
        /// </summary>
        public CommandLineTests()
        {
            TestState.ResetCommandLine();
        }

        [Fact]
        public void ParsesKeyValueArgumentsIntoMsiSetupAndSharpSetupOptions()
        {
            // Keys in any case are read back upper-case. INSTALLDIR goes only to MSIOptions,
            // LOGFILE and COMPANY go to SetupOptions, and LOGFILE plus SILENT=true also become
            // SharpSetup arguments in exactly the asserted order.
            new CommandLineParser(new[] { "installdir=C:\\Units", "LogFile=setup.log", "SILENT=true", "COMPANY=Acme" });

            Assert.Equal("C:\\Units", CommandLineParser.MSIOptions["INSTALLDIR"]);
            Assert.Equal("setup.log", CommandLineParser.SetupOptions["LOGFILE"]);
            Assert.Equal("Acme", CommandLineParser.SetupOptions["COMPANY"]);
            Assert.False(CommandLineParser.SetupOptions.ContainsKey("INSTALLDIR"));
            Assert.Equal(new[] { "sssp.tempdir=true", "sssp.logfile=setup.log", "sssp.mode=silent" }, CommandLineParser.SharpSetupArguments);
            Assert.True(Helper.IsSilentInstallation());
        }

        [Fact]
        public void SilentAndDisableMetricsAreKeptOnlyForTrue()
        {
            // SILENT=false still reaches MSIOptions but gives no silent mode, and
            // DISABLEMETRICS=no is left out of SetupOptions.
            new CommandLineParser(new[] { "SILENT=false", "DISABLEMETRICS=no" });

            Assert.False(Helper.IsSilentInstallation());
            Assert.False(CommandLineParser.SetupOptions.ContainsKey("DISABLEMETRICS"));
            Assert.Equal("false", CommandLineParser.MSIOptions["SILENT"]);
            Assert.DoesNotContain("sssp.mode=silent", CommandLineParser.SharpSetupArguments);

            // A capitalised True counts as true and is stored as written.
            new CommandLineParser(new[] { "DISABLEMETRICS=True" });
            Assert.Equal("True", CommandLineParser.SetupOptions["DISABLEMETRICS"]);
        }

        [Fact]
        public void RepeatedKeyKeepsItsLastValue()
        {
            // The later value wins in both dictionaries, even though the two keys differ in case.
            new CommandLineParser(new[] { "COLORSCHEMA=Blue", "colorschema=Dark" });

            Assert.Equal("Dark", CommandLineParser.SetupOptions["COLORSCHEMA"]);
            Assert.Equal("Dark", CommandLineParser.MSIOptions["COLORSCHEMA"]);
        }

        [Theory]
        [InlineData("NOEQUALS")]
        [InlineData("A=B=C")]
        public void RejectsArgumentsThatAreNotOneKeyValuePair(string argument)
        {
            // An argument with no '=' and one with two of them both throw ArgumentException.
            Assert.Throws<ArgumentException>(() => new CommandLineParser(new[] { argument }));
        }
    }
}
