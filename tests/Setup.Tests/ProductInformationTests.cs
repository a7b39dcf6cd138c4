/*
 * Checks ProductInformation, which builds product names, versions and MSIOptions from the parsed
 * command line, a unit's meta.xml, config.ini or Uninstall.ini in a temporary setup folder, and
 * the registry. Each test resets Installer, the parser and the queued error, and creates a
 * GUID-named setup folder. Dispose restores the current directory that the removal tests change,
 * deletes the software-units registry tree and removes the folder. Products come from Create,
 * because the product reads the parser's statics while it is constructed.
 */
using System;
using System.IO;
using Microsoft.Win32;
using SharpSetup.Base;
using _Talteto.Setup.Core;
using Xunit;
using Product = _Talteto.Setup.ProductInformation.ProductInformation;

namespace Setup.Tests
{
    public class ProductInformationTests : IDisposable
    {
        /// <summary>
        /// The registry path under which units record their system-software base; the refusal test
        /// writes here, so Dispose clears it.
        /// </summary>
        private const string cKemroUnits = @"Software\Talteto Automation\KEMRO\SoftwareUnits";
        private readonly string mSetupDir = Path.Combine(Path.GetTempPath(), "swsetup-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured at construction so that Dispose can undo the directory change made in
        /// InstallUnitToRemove.
        /// </summary>
        private readonly string mCurrentDirectory = Directory.GetCurrentDirectory();

        public ProductInformationTests()
        {
            TestState.ResetInstaller();
            ResetProduct();
            Directory.CreateDirectory(mSetupDir);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(mCurrentDirectory);
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                key.DeleteSubKeyTree(cKemroUnits, false);
            }
            Directory.Delete(mSetupDir, true);
        }

        /// <summary>
        /// A new process's command line and queued error. Products of earlier tests are finalized
        /// first: their finalizer merges the static temporary log into the static log file.
        /// </summary>
        private static void ResetProduct()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            TestState.ResetCommandLine();
            TestState.SetStatic(typeof(Product), "sQueuedException", string.Empty);
        }

        /// <summary>
        /// As Setup.exe builds it: the command line parsed first, then the product created.
        /// </summary>
        private Product Create(params string[] args)
        {
            new CommandLineParser(args);
            return new Product();
        }

        [Fact]
        public void AUnitToInstallGivesNamesVersionAndCodes()
        {
            var unit = InstallerTests.MakeUnit(mSetupDir, "Motion", "1.0.0");
            // The name is the identifier plus -x64, the version is "1.0.0 in Set1", the full name
            // joins the two with a space, and ProductCode is an upper-case GUID in braces.
            var product = Create("SETUPDIR=" + mSetupDir, "SWUNITSOURCEPATH=" + unit, "SYSTEMSOFTWARE=Set1");

            Assert.Equal("Motion-x64", product.ProductName);
            Assert.Equal("1.0.0 in Set1", product.Version);
            Assert.Equal("Motion-x64 1.0.0 in Set1", product.ProductFullName);
            var info = product.CustomProductInfo;
            Assert.Equal(("Motion-x64", "1.0.0 in Set1"), (info["_PRODUCT_NAME"], info["_SETUP_VERSION"]));
            Assert.Matches("^{[0-9A-F-]{36}}$", info["ProductCode"]);

            // A fresh product from the same unit and set gets the same code, while a different set
            // gets a different one.
            ResetProduct();
            Assert.Equal(info["ProductCode"], Create("SETUPDIR=" + mSetupDir, "SWUNITSOURCEPATH=" + unit, "SYSTEMSOFTWARE=Set1").CustomProductInfo["ProductCode"]);
            ResetProduct();
            Assert.NotEqual(info["ProductCode"], Create("SETUPDIR=" + mSetupDir, "SWUNITSOURCEPATH=" + unit, "SYSTEMSOFTWARE=Set2").CustomProductInfo["ProductCode"]);
        }

        [Fact]
        public void WithoutWindowsInstallerPrepareSetupThrowsTheMissingServiceName()
        {
            var unit = InstallerTests.MakeUnit(mSetupDir, "Motion", "1.0.0");
            var product = Create("SETUPDIR=" + mSetupDir, "SWUNITSOURCEPATH=" + unit);

            // Without an MSI file beside the setup, PrepareSetup throws exactly this text and
            // doesn't set SWUNITNAME.
            var error = Assert.Throws<Exception>(() => product.PrepareSetup());
            Assert.Equal("Software Service Name can not be detected (msi file found False)!", error.Message);
            Assert.False(CommandLineParser.MSIOptions.ContainsKey("SWUNITNAME"));
        }

        [Fact]
        public void TheConfigurationFilesPathWinsOverTheCommandLinesAndANamedMissingOneIsReported()
        {
            var configured = InstallerTests.MakeUnit(mSetupDir, "Configured", "2.0", "x86");
            var given = InstallerTests.MakeUnit(mSetupDir, "Given", "1.0");
            // config.ini names Configured 2.0 for x86 in Set3 and overrides SWUNITSOURCEPATH and
            // SYSTEMSOFTWARE; x86 adds no suffix, so the full name is "Configured 2.0 in Set3".
            File.WriteAllText(Path.Combine(mSetupDir, "config.ini"), "[swunit]\npath=" + configured + "\nsyssw=Set3\n");

            var product = Create("SETUPDIR=" + mSetupDir, "SWUNITSOURCEPATH=" + given, "SYSTEMSOFTWARE=Set1");
            Assert.Equal("Configured 2.0 in Set3", product.ProductFullName);

            ResetProduct();
            var missing = Path.Combine(mSetupDir, "missing.ini");
            // A configuration file named through SWUNITSETUPCFGFILE that doesn't exist is reported
            // by PrepareSetup with the message asserted below.
            product = Create("SETUPDIR=" + mSetupDir, "SWUNITSETUPCFGFILE=" + missing);
            var error = Assert.Throws<Exception>(() => product.PrepareSetup());
            Assert.Equal("Configuration file '" + missing + " doesn't exist!", error.Message);
        }

        /// <summary>
        /// Uninstall.ini in the current directory names the unit; the SharpSetup stand-in records
        /// its product as installed.
        /// </summary>
        private void InstallUnitToRemove()
        {
            File.WriteAllText(Path.Combine(mSetupDir, "Uninstall.ini"), "[swunit]\nname=Motion-x64\nversion=1.0.0\nplatform=x64\nsyssw=Set1\n");
            Directory.SetCurrentDirectory(mSetupDir);
            var session = Path.Combine(mSetupDir, "session.txt");
            // A product built with no arguments is used only for its ProductCode, which goes on
            // the session file's second line; Install then records that product as installed.
            File.WriteAllLines(session, new[] { "", Create().CustomProductInfo["ProductCode"] });
            MsiConnection.Instance.OpenFromFile(session);
            MsiConnection.Instance.Install();
            ResetProduct();
        }

        [Fact]
        public void AnInstalledUnitTakesTheRemovalPath()
        {
            InstallUnitToRemove();
            try
            {
                // Because the product named in Uninstall.ini counts as installed, construction
                // fills MSIOptions for removal from that file and gives no source path.
                Create("SETUPDIR=" + mSetupDir);

                Assert.Equal("Motion-x64", CommandLineParser.MSIOptions["SWUNITNAME"]);
                Assert.Equal("1.0.0", CommandLineParser.MSIOptions["SWUNITVERSION"]);
                Assert.Equal("x64", CommandLineParser.MSIOptions["SWUNITPLATFORM"]);
                Assert.Equal("Set1", CommandLineParser.MSIOptions["SYSTEMSOFTWARE"]);
                Assert.False(CommandLineParser.MSIOptions.ContainsKey("SWUNITSOURCEPATH"));
            }
            finally
            {
                // Uninstalling in finally keeps the recorded product from reaching later tests.
                MsiConnection.Instance.Uninstall();
            }
        }

        [Fact]
        public void ARemovalIsRefusedWhileAnotherUnitIsBasedOnThisUnitsSystemSoftware()
        {
            InstallUnitToRemove();
            // The unit laser has SET1 as its base, so removing Motion from Set1 is refused even
            // though the two names differ in case.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(cKemroUnits + @"\laser"))
            {
                key.SetValue("sysswbase", "SET1");
            }
            try
            {
                var product = Create("SETUPDIR=" + mSetupDir);

                var error = Assert.Throws<Exception>(() => product.PrepareSetup());
                Assert.Equal("laser is based on SET1, uninstall software units of laser before Motion", error.Message);
                Assert.False(CommandLineParser.MSIOptions.ContainsKey("SWUNITNAME"));
            }
            finally
            {
                MsiConnection.Instance.Uninstall();
            }
        }

        [Fact]
        public void TheTemporaryMsiLogIsAppendedToTheLogFileAfterInstallation()
        {
            var logFile = Path.Combine(mSetupDir, "setup.log");
            var product = Create("SETUPDIR=" + mSetupDir, "LOGFILE=" + logFile);
            // The constructor generates a temporary MSI log name. PostInstallation appends that
            // log's text, plus a line naming it, to the LOGFILE given on the command line.
            var msiLog = CommandLineParser.MSIOptions["SWUNITSETUPLOGFILE"];
            File.AppendAllText(msiLog, "written by the package\n");

            product.PostInstallation(InstallationMode.Install);

            Assert.Contains("written by the package", File.ReadAllText(logFile));
            Assert.Contains("Generated temporary msi log file name=" + msiLog, File.ReadAllText(logFile));
        }
    }
}
