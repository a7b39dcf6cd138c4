/*
 * Exercises the static Installer against a real temporary storage folder and the 32-bit HKLM
 * registry view, so the tests need write access to HKLM. Before each test the Installer statics
 * are reset, a GUID-named root with a storage folder is created, and its path is written as the
 * Storage value under the service key. Dispose resets the statics again and deletes the registry
 * tree and the root. MakeUnit builds unit sources; installed copies are expected under
 * Storage\Data and linked into set folders under Storage\SystemSoftware.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SoftwareUnitInstaller;
using Xunit;

namespace Setup.Tests
{
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Used both as the subkey SetStorage writes and as Installer.SoftwareServiceName, so the
        /// Installer finds the storage written here.
        /// </summary>
        private const string cService = "TestSoftwareService";
        /// <summary>
        /// A unique root keeps runs apart and lets Dispose remove everything with one recursive
        /// delete.
        /// </summary>
        private readonly string mRoot = Path.Combine(Path.GetTempPath(), "swu-" + Guid.NewGuid().ToString("N"));
        private readonly string mStorage;

        public InstallerTests()
        {
            TestState.ResetInstaller();
            mStorage = Path.Combine(mRoot, "storage");
            Directory.CreateDirectory(mStorage);
            SetStorage(mStorage);
            Installer.SoftwareServiceName = cService;
            Installer.SystemVersion = "";
            Installer.SystemVersionBase = "";
        }

        public void Dispose()
        {
            TestState.ResetInstaller();
            // Passing false makes DeleteSubKeyTree skip a missing key instead of throwing; the
            // tree holds the service key and any InstalledProducts entries that tests created.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                key.DeleteSubKeyTree(@"Software\Talteto Automation\EVVARIO", false);
            }
            Directory.Delete(mRoot, true);
        }

        private static void SetStorage(string storage)
        {
            // Writing an empty string here is how tests remove the storage, which Installer
            // answers with eResultMissingRegEntry.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                .CreateSubKey(@"Software\Talteto Automation\EVVARIO\" + cService))
            {
                key.SetValue("Storage", storage);
            }
        }

        internal static string MakeUnit(string root, string id, string version, string platform = "x64", string type = "SoftwareUnit")
        {
            var dir = Path.Combine(root, id + "-" + version + "-" + platform + "-" + type);
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            File.WriteAllText(Path.Combine(dir, "meta.xml"),
                $"<{type}><Identifier>{id}</Identifier><Version>{version}</Version><Platform>{platform}</Platform></{type}>");
            File.WriteAllText(Path.Combine(dir, "bin", "unit.dll"), "12345");
            return dir;
        }

        /// <summary>
        /// Stored copies are named identifier_version_platform, for example Motion_1.0.0_x64.
        /// </summary>
        private string Data(string name) => mStorage + "\\Data\\" + name;
        private string Link(string set, string name) => mStorage + "\\SystemSoftware\\" + set + "\\" + name;

        [Fact]
        public void InstallCopiesTheUnitAndLinksItIntoItsSet()
        {
            Installer.InstallSourcePath = MakeUnit(mRoot, "Motion", "1.0.0");
            Installer.SystemVersion = "Set1";

            // After one install the data is copied, the link into Set1 exists, Set1 is the only
            // set, and its single unit is read back from meta.xml.
            Assert.Equal(Installer.TResult.eResultOk, Installer.InstallSwUnit());

            Assert.True(File.Exists(Path.Combine(Data("Motion_1.0.0_x64"), "bin", "unit.dll")));
            Assert.True(File.Exists(Path.Combine(Link("Set1", "Motion_1.0.0_x64"), "meta.xml")));
            Assert.Equal(new[] { "Set1" }, Installer.GetAvailableSystemVersions());
            var unit = Installer.GetSystemVersionSwUnits("Set1").Single();
            Assert.Equal(("Motion_1.0.0_x64", "Motion", "1.0.0", "SoftwareUnit", "x64"), (unit.dirName, unit.identifier, unit.version, unit.type, unit.platform));
        }

        [Fact]
        public void UninstallRemovesTheLinkTheEmptySetAndTheData()
        {
            Installer.InstallSourcePath = MakeUnit(mRoot, "Motion", "1.0.0");
            Installer.SystemVersion = "Set1";
            Installer.InstallSwUnit();

            // Arguments are identifier, version, platform and set, then two more; the last one is
            // an install path, used when the registry gives no storage.
            Assert.Equal(Installer.TResult.eResultOk, Installer.UninstallSwUnit("Motion", "1.0.0", "x64", "Set1", "", ""));

            // Removing the last link removes the set folder, and with no other user of the unit
            // its data goes too.
            Assert.False(Directory.Exists(Path.Combine(mStorage, "SystemSoftware", "Set1")));
            Assert.False(Directory.Exists(Data("Motion_1.0.0_x64")));
        }

        [Fact]
        public void QueriesAnswerFromTheStorageAndTheRegistry()
        {
            Assert.True(Installer.RequiredComponentSoftwareServiceInstalled());
            Assert.Equal(Data("Motion_1.0.0_x64"), Installer.GetSwUnitInstallPath("Motion", "1.0.0", "x64"));
            // An unknown platform such as mips is left out of the folder name: Motion_1.0.0
            // instead of Motion_1.0.0_x64.
            Assert.Equal(Data("Motion_1.0.0"), Installer.GetSwUnitInstallPath("Motion", "1.0.0", "mips"));

            var unit = MakeUnit(mRoot, "Motion", "1.0.0");
            File.WriteAllText(Path.Combine(unit, "Setup.exe"), "1234567");
            File.WriteAllText(Path.Combine(unit, "bin", "Setup.exe"), "123");
            var metaSize = new FileInfo(Path.Combine(unit, "meta.xml")).Length;
            // The filter applies only in the unit's main folder. The expected size is meta.xml
            // plus the 5-byte unit.dll plus the 3-byte bin\Setup.exe, while the 7-byte top-level
            // Setup.exe is left out.
            Installer.SetSwUnitMainDirFileFilterList(new System.Collections.Generic.List<string> { "Setup.exe" });
            Assert.Equal(metaSize + 5 + 3, Installer.GetSwUnitSize(unit));

            Assert.True(Installer.GetSwUnitVersionInfo(unit, out var id, out var version, out var type, out var platform));
            Assert.Equal(("Motion", "1.0.0", "SoftwareUnit", "x64"), (id, version, type, platform));

            var cfgFile = Path.Combine(mRoot, "config.ini");
            // The ini has [swunit] path and syssw and [general] logfile; the absent base set comes
            // back empty, and a missing file makes ReadCfgFile return false.
            File.WriteAllText(cfgFile, "[swunit]\npath=units\\Motion\nsyssw=Set1\n[general]\nlogfile=setup.log\n");
            var cfg = new Installer.TConfiguration();
            Assert.True(Installer.ReadCfgFile(cfgFile, ref cfg));
            Assert.Equal(("units\\Motion", "Set1", "", "setup.log"), (cfg.swUnit.path, cfg.swUnit.systemVersion, cfg.swUnit.systemVersionBase, cfg.general.logFile));
            Assert.False(Installer.ReadCfgFile(cfgFile + ".missing", ref cfg));

            // Records an installed product under InstalledProducts\name\full version with a braced
            // ProductCode. The lookup is given the code without braces and returns the key names,
            // which are compared lower-cased so that only their text is checked.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                .CreateSubKey(@"Software\Talteto Automation\EVVARIO\InstalledProducts\Motion-x64\1.0.0 in Set1"))
            {
                key.SetValue("ProductCode", "{ABC}");
                key.SetValue("Path", Data("Motion_1.0.0_x64"));
            }
            Assert.True(Installer.GetProductInfoFromRegistry("ABC", out var name, out var fullVersion, out var path));
            Assert.Equal(("motion-x64", "1.0.0 in set1", Data("Motion_1.0.0_x64")), (name.ToLowerInvariant(), fullVersion.ToLowerInvariant(), path));
            Assert.False(Installer.GetProductInfoFromRegistry("DEF", out name, out fullVersion, out path));
        }

        [Fact]
        public void NameHelpersBuildAndSplitNamesAndVersions()
        {
            // Only x64 adds a suffix to the name, and stripping it is case-sensitive, so -X64
            // stays. The full version joins version and set with " in " and is the bare version
            // for an empty set; SplitSwUnitFullVersion reverses both forms.
            Assert.Equal("Motion-x64", Installer.BuildSwUnitName("Motion", "x64"));
            Assert.Equal("Motion", Installer.BuildSwUnitName("Motion", "x86"));
            Assert.Equal("Motion", Installer.BuildSwUnitName("Motion", "any"));
            Assert.Equal("Motion", Installer.GetSwUnitIdentifierFromName("Motion-x64", "x64"));
            Assert.Equal("Motion-X64", Installer.GetSwUnitIdentifierFromName("Motion-X64", "x64"));
            Assert.Equal("1.0 in Set1", Installer.BuildSwUnitFullVersion("1.0", "Set1"));
            Assert.Equal("1.0", Installer.BuildSwUnitFullVersion("1.0", ""));
            Installer.SplitSwUnitFullVersion("1.0 in Set1", out var version, out var system);
            Assert.Equal(("1.0", "Set1"), (version, system));
            Installer.SplitSwUnitFullVersion("1.0", out version, out system);
            Assert.Equal(("1.0", ""), (version, system));
            Assert.Equal("Motion_1.0_ARM", Installer.BuildSwUnitTargetDirName("Motion", "1.0", "ARM"));
            Assert.False(Installer.PlatformIsKnown(""));
        }

        [Fact]
        public void DeviceSoftwareWithoutASetBecomesItsOwnSet()
        {
            // A DeviceSoftware unit given no set gets a set named after its own folder,
            // Device_2.0_arm. Uninstalling it with an empty set removes that set too.
            Installer.InstallSourcePath = MakeUnit(mRoot, "Device", "2.0", "arm", "DeviceSoftware");

            Assert.Equal(Installer.TResult.eResultOk, Installer.InstallSwUnit());
            Assert.True(Directory.Exists(Link("Device_2.0_arm", "Device_2.0_arm")));

            Assert.Equal(Installer.TResult.eResultOk, Installer.UninstallSwUnit("Device", "2.0", "arm", "", "", ""));
            Assert.Empty(Installer.GetAvailableSystemVersions());
        }

        [Fact]
        public void AUnitAlreadyInTheStorageIsKeptWhenValidAndCopiedAgainWhenNot()
        {
            // A second install into no set reports eResultAlreadyInstalled with this message.
            // Installing into Set1 reuses the stored copy and adds a link. Once meta.xml is
            // deleted from the stored copy, the next install copies the unit again and succeeds.
            Installer.InstallSourcePath = MakeUnit(mRoot, "Motion", "1.0.0");
            Assert.Equal(Installer.TResult.eResultOk, Installer.InstallSwUnit());
            Assert.Equal(Installer.TResult.eResultAlreadyInstalled, Installer.InstallSwUnit());
            Assert.Contains("already exists", Installer.GetLastErrorInfo());

            Installer.SystemVersion = "Set1";
            Assert.Equal(Installer.TResult.eResultOk, Installer.InstallSwUnit());
            Assert.True(Directory.Exists(Link("Set1", "Motion_1.0.0_x64")));

            File.Delete(Path.Combine(Data("Motion_1.0.0_x64"), "meta.xml"));
            Installer.SystemVersion = "";
            Assert.Equal(Installer.TResult.eResultOk, Installer.InstallSwUnit());
            Assert.True(File.Exists(Path.Combine(Data("Motion_1.0.0_x64"), "meta.xml")));
        }

        [Fact]
        public void ANewerUnitReplacesTheOlderOneInTheSetAndAPatchBaseLendsItsEntries()
        {
            // Set1 gets Motion 1.0.0 and Drive 1.0.0. Set2, based on Set1, then gets Motion 1.1.0,
            // so it holds Drive taken from its base plus the newer Motion in place of the older
            // one, while Set1 keeps both of its units.
            Installer.SystemVersion = "Set1";
            Installer.InstallSourcePath = MakeUnit(mRoot, "Motion", "1.0.0");
            Installer.InstallSwUnit();
            Installer.InstallSourcePath = MakeUnit(mRoot, "Drive", "1.0.0");
            Installer.InstallSwUnit();

            Installer.SystemVersion = "Set2";
            Installer.SystemVersionBase = "Set1";
            Installer.InstallSourcePath = MakeUnit(mRoot, "Motion", "1.1.0");
            Assert.Equal(Installer.TResult.eResultOk, Installer.InstallSwUnit());

            var units = Installer.GetSystemVersionSwUnits("Set2").Select(u => u.dirName).OrderBy(n => n);
            Assert.Equal(new[] { "Drive_1.0.0_x64", "Motion_1.1.0_x64" }, units);
            Assert.Equal(2, Installer.GetSystemVersionSwUnits("Set1").Count);
        }

        [Fact]
        public void AFailedLinkRollsBackTheSetAndTheCopiedData()
        {
            Installer.InstallSourcePath = MakeUnit(mRoot, "Motion", "1.0.0");
            // A double quote can't appear in a Windows path, so linking into this set fails, and
            // the expected rollback removes both the set and the copied data.
            Installer.SystemVersion = "Set\"1";

            Assert.Equal(Installer.TResult.eResultLinkToSystemSoftwareFailed, Installer.InstallSwUnit());

            Assert.Empty(Installer.GetAvailableSystemVersions());
            Assert.False(Directory.Exists(Data("Motion_1.0.0_x64")));

            // A set directory that can't be created leaves nothing to roll back but the data.
            Directory.Delete(Path.Combine(mStorage, "SystemSoftware"), true);
            // A plain file at the SystemSoftware path makes creating any set folder fail.
            File.WriteAllText(Path.Combine(mStorage, "SystemSoftware"), "");
            Installer.SystemVersion = "Set1";
            Assert.Equal(Installer.TResult.eResultCreateSystemSoftwareDirFailed, Installer.InstallSwUnit());
            Assert.False(Directory.Exists(Data("Motion_1.0.0_x64")));
        }

        [Fact]
        public void InstallReportsItsInputErrors()
        {
            // A missing source folder, a meta.xml whose root isn't a unit type, and an unknown
            // base set each give eResultInvalidArgument; the last error info names the unknown
            // set.
            Installer.InstallSourcePath = Path.Combine(mRoot, "missing");
            Assert.Equal(Installer.TResult.eResultInvalidArgument, Installer.InstallSwUnit());

            var unit = MakeUnit(mRoot, "Motion", "1.0.0");
            File.WriteAllText(Path.Combine(unit, "meta.xml"), "<Unknown><Identifier>Motion</Identifier></Unknown>");
            Installer.InstallSourcePath = unit;
            Assert.Equal(Installer.TResult.eResultInvalidArgument, Installer.InstallSwUnit());

            Installer.InstallSourcePath = MakeUnit(mRoot, "Drive", "1.0.0");
            Installer.SystemVersionBase = "NoSuchSet";
            Assert.Equal(Installer.TResult.eResultInvalidArgument, Installer.InstallSwUnit());
            Assert.Contains("NoSuchSet", Installer.GetLastErrorInfo());

            // With an empty Storage value, install fails with a missing registry entry, the
            // service counts as not installed, and the install path comes back empty.
            SetStorage("");
            Assert.Equal(Installer.TResult.eResultMissingRegEntry, Installer.InstallSwUnit());
            Assert.False(Installer.RequiredComponentSoftwareServiceInstalled());
            Assert.Equal("", Installer.GetSwUnitInstallPath("Drive", "1.0.0", "x64"));
        }

        [Fact]
        public void UninstallFindsTheStorageFromTheInstallPathWithoutTheRegistry()
        {
            Installer.InstallSourcePath = MakeUnit(mRoot, "Motion", "1.0.0");
            Installer.SystemVersion = "Set1";
            Installer.InstallSwUnit();
            SetStorage("");
            // Clears the static state so nothing from the install carries into the uninstall
            // calls.
            TestState.ResetInstaller();

            Assert.Equal(Installer.TResult.eResultMissingRegEntry, Installer.UninstallSwUnit("Motion", "1.0.0", "x64", "Set1", "", ""));
            // Given the unit's data folder as the last argument, uninstall finds the storage from
            // that path and removes the data, although the registry gives none.
            Assert.Equal(Installer.TResult.eResultOk, Installer.UninstallSwUnit("Motion", "1.0.0", "x64", "Set1", "", Data("Motion_1.0.0_x64")));
            Assert.False(Directory.Exists(Data("Motion_1.0.0_x64")));
        }

        [Fact]
        public void AUnitThatAnotherProductStillNeedsKeepsItsData()
        {
            Installer.InstallSourcePath = MakeUnit(mRoot, "Motion", "1.0.0");
            Installer.SystemVersion = "Set1";
            Installer.InstallSwUnit();
            Installer.SystemVersion = "Set2";
            Installer.InstallSwUnit();
            // An InstalledProducts entry for version 1.0.0 in Set2 marks the unit as still needed;
            // the empty using block only creates the key and closes it.
            using (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                .CreateSubKey(@"Software\Talteto Automation\EVVARIO\InstalledProducts\Motion\1.0.0 in Set2"))
            {
            }

            // Only the Set1 link goes; the Set2 link and the shared data stay.
            Assert.Equal(Installer.TResult.eResultOk, Installer.UninstallSwUnit("Motion", "1.0.0", "x64", "Set1", "", ""));

            Assert.False(Directory.Exists(Link("Set1", "Motion_1.0.0_x64")));
            Assert.True(Directory.Exists(Link("Set2", "Motion_1.0.0_x64")));
            Assert.True(Directory.Exists(Data("Motion_1.0.0_x64")));
        }
    }
}
