/*
 * Installs and uninstalls software units in a storage tree found through a registry value: each
 * unit is copied into a data directory named from its meta.xml identifier, version and platform,
 * and system software directories collect directory symlinks to those copies. All state lives in
 * static fields and properties: the resolved storage paths, a registry-read flag, the file filter
 * list, a recursion counter and the last error text. ReadRegistry, or
 * SetSoftwareServiceSettingsFromInstallPath, must fill the paths before any path is built from
 * them. InstallSwUnit validates the source, copies it, creates or reuses a system software
 * directory, links the unit into it and rolls back its own changes on failure. UninstallSwUnit
 * removes the link, possibly the whole system software directory, and the data copy unless
 * registry entries under InstalledProducts show the same version is still needed elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using Microsoft.Win32;

using _3S.CoDeSys.Utilities;

using SoftwareUnitSetupCommonActions.Util;
using SoftwareUnitSetupCommonActions.RegUtils;

namespace SoftwareUnitInstaller
{
    /// <summary>
    /// Every method and field is static, so the class works as one process-wide installer whose
    /// paths, flags and error text carry over from one call to the next.
    /// </summary>
    public class Installer
    {
        /// <summary>
        /// Only eResultOk means success; InstallSwUnit's rollback also skips cleanup for
        /// eResultInvalidArgument, eResultMissingRegEntry and eResultAlreadyInstalled.
        /// </summary>
        public enum TResult
        {
            eResultOk,
            eResultInvalidArgument,
            eResultSwUnitDirNotExists,
            eResultMissingRegEntry,
            eResultMissingStorageDir,
            eResultAlreadyInstalled,
            eResultCopySoftwareUnitFailed,
            eResultDeleteSoftwareUnitFailed,
            eResultCreateSystemSoftwareDirFailed,
            eResultLinkToSystemSoftwareFailed,
            eResultDeleteLinkToSystemSoftwareFailed,
            eResultDeleteSystemDirFailed,
            eResultBrowseSystemSoftwareFailed
        }

        /// <summary>
        /// ReadCfgFile fills the log file from the INI section "general", and the swunit fields
        /// from section "swunit" keys "path", "syssw" and "sysswbase".
        /// </summary>
        public struct TConfigurationGeneral
        {
            public string logFile;
        }

        public struct TConfigurationSwUnit
        {
            public string path;
            public string systemVersion;
            public string systemVersionBase;
        }

        public struct TConfiguration
        {
            public TConfigurationGeneral general;
            public TConfigurationSwUnit swUnit;
        }

        /// <summary>
        /// GetSystemVersionSwUnits returns one of these per entry in a system version directory;
        /// dirName is always set, and the other fields are all empty when that entry's meta.xml
        /// cannot be read.
        /// </summary>
        public struct TSoftwareUnitInfo2
        {
            public string dirName;
            public string identifier;
            public string version;
            public string type;
            public string platform;
        }

        /// <summary>
        /// When ReadRegistry succeeds, all three paths end with a backslash, and dataPath and
        /// systemSoftwarePath are the "Data" and "SystemSoftware" subdirectories of storagePath, so
        /// callers append a directory name directly.
        /// </summary>
        private struct TKeStudioSoftwareServiceInfo
        {
            public string storagePath;
            public string dataPath;
            public string systemSoftwarePath;
        }

        public const string cKeStudioSoftwareServiceSwUnitDirName = "Data";
        public const string cKeStudioSoftwareServiceSysSwDirName = "SystemSoftware";

        private const string cSwUnitMetaXmlFile = "meta.xml";
        /// <summary>
        /// GetSwUnitVersionInfo rejects meta.xml files whose root element is not one of these
        /// names, and returns the root name as the unit type.
        /// </summary>
        public static readonly string[] sMetaXmlRootNodes = new string[] {"DeviceSoftware", "SoftwareUnit", "MachineSoftware", "MachineBackup"};
        private const string cMetaXmlRootNodeDeviceSoftware = "DeviceSoftware";
        private const string cMetaXmlRootNodeSoftwareUnit = "SoftwareUnit";
        private const string cMetaXmlRootNodeMachineSoftware = "MachineSoftware";
        private const string cMetaXmlRootNodeMachineBackup = "MachineBackup";
        public const string cMetaXmlIdentifierName = "Identifier";
        public const string cMetaXmlVersionName = "Version";
        public const string cMetaXmlPlatformName = "Platform";
        public const string cMetaXmlNamespace = "metaxml";

        /// <summary>
        /// Only these platforms, matched case-insensitively, are appended to target directory names
        /// and unit names; any other platform string is left out of them.
        /// </summary>
        public static readonly string[] sKnownPlatforms = new string[] {"x86", "x64", "arm", "any"};

        public const string cCfgSectionGeneral = "general";
        public const string cCfgLogFile = "logfile";

        public const string cCfgSectionSwUnit = "swunit";
        public const string cCfgSwUnitPath = "path";
        public const string cCfgSysSw = "syssw";
        public const string cCfgSysSwBase = "sysswbase";

        /// <summary>
        /// Separates unit version from system version in InstalledProducts key names, e.g. "1.2 in
        /// Sys1" splits into "1.2" and "Sys1".
        /// </summary>
        private const string cVersionDelimiter = " in ";

        /// <summary>
        /// Read by every method that builds a path; it holds whatever the last ReadRegistry or
        /// SetSoftwareServiceSettingsFromInstallPath call left, including empty paths after a
        /// failed read.
        /// </summary>
        private static TKeStudioSoftwareServiceInfo sSoftwareServiceInfo = new TKeStudioSoftwareServiceInfo();
        /// <summary>
        /// Set only by the query methods from ReadRegistry's result; InstallSwUnit and
        /// UninstallSwUnit call ReadRegistry whenever it is false but do not change it.
        /// </summary>
        private static bool sRegistryRead = false;
        /// <summary>
        /// File names to leave out at the top level of a unit directory, passed to the copy and
        /// checked by SwUnitDirSize at recursion level 1; null means nothing is filtered.
        /// </summary>
        private static List<string> sSwUnitMainDirFileFilterList = null;
        /// <summary>
        /// Recursion depth of SwUnitDirSize; 1 means the directory passed by the outermost call,
        /// and each call restores the value it found before returning.
        /// </summary>
        private static int sSwUnitDirSizeLevel = 0;
        /// <summary>
        /// Overwritten by each logged failure and never reset, so GetLastErrorInfo may return text
        /// from an earlier, unrelated failure after a later success.
        /// </summary>
        private static string sLastErrorInfo = string.Empty;

        /// <summary>
        /// InstallSwUnit takes its source path, system software name and patch base name from
        /// InstallSourcePath, SystemVersion and SystemVersionBase rather than from parameters, so
        /// those must be set before it runs.
        /// </summary>
        public static string InstallSourcePath { get; set; }
        public static string SoftwareUnitIdentifier { get; set; }
        public static string SoftwareUnitName { get; set; }
        public static string SoftwareUnitVersion { get; set; }
        public static string SystemVersion { get; set; }
        public static string SystemVersionBase { get; set; }
        /// <summary>
        /// Must be non-empty before ReadRegistry runs; it selects the registry subkey whose Storage
        /// value gives the storage root.
        /// </summary>
        public static string SoftwareServiceName { get; set; }

        /// <summary>
        /// Derives all three service paths from one registry value. Example: Storage "D:\Store"
        /// gives storagePath "D:\Store\", dataPath "D:\Store\Data\" and systemSoftwarePath
        /// "D:\Store\SystemSoftware\".
        /// </summary>
        private static TResult ReadRegistry()
        {
            TResult result = TResult.eResultOk;
            string regPath;

            // Returns before touching sSoftwareServiceInfo, so paths from any earlier successful
            // read stay in place.
            if (SoftwareServiceName.Length <= 0)
            {
                sLastErrorInfo = "Read registry failed, Software Service name not set";
                Logger.Out(sLastErrorInfo);

                return TResult.eResultInvalidArgument;
            }

            regPath = "Software\\Talteto Automation\\EVVARIO\\" + SoftwareServiceName;

            sSoftwareServiceInfo.storagePath = RegistryUtils.GetRegistryString(regPath, "Storage");
            // Clearing first means any failure below leaves empty data and system paths, which the
            // query methods detect through their Length checks.
            sSoftwareServiceInfo.dataPath = "";
            sSoftwareServiceInfo.systemSoftwarePath = "";

            if (sSoftwareServiceInfo.storagePath.Length <= 0)
            {
                sLastErrorInfo = "Failed to read entry Storage from registry path " + regPath;
                Logger.Out(sLastErrorInfo);

                result = TResult.eResultMissingRegEntry;
            }
            else if (!LongPathDirectory.Exists(sSoftwareServiceInfo.storagePath))
            {
                sLastErrorInfo = "Path " + sSoftwareServiceInfo.storagePath + " doesn't exist";
                Logger.Out(sLastErrorInfo);

                result = TResult.eResultMissingStorageDir;
            }
            else
            {
                // Normalising the trailing separator lets the two derived paths be formed by plain
                // concatenation.
                if (!sSoftwareServiceInfo.storagePath.EndsWith("\\", StringComparison.Ordinal))
                {
                    sSoftwareServiceInfo.storagePath += "\\";
                }
                sSoftwareServiceInfo.dataPath = sSoftwareServiceInfo.storagePath + cKeStudioSoftwareServiceSwUnitDirName + "\\";
                sSoftwareServiceInfo.systemSoftwarePath = sSoftwareServiceInfo.storagePath + cKeStudioSoftwareServiceSysSwDirName + "\\";
            }

            return result;
        }

        private static void CheckIfPathEndWithBackslashAndAppendIfNot(ref string pathToCheck)
        {
            if (!pathToCheck.EndsWith("\\", StringComparison.Ordinal))
            {
                pathToCheck += "\\";
            }
        }

        /// <summary>
        /// The paths are embedded in double quotes on a cmd.exe command line; a path containing a
        /// quote would break that quoting, so such paths make the caller fail without running the
        /// command.
        /// </summary>
        private static bool IsQuoteFree(params string[] paths)
        {
            return paths.All(path => path.IndexOf('"') < 0);
        }

        private static Boolean SetSoftwareServiceSettingsFromInstallPath(string swUnitInstallPath)
        {
            bool result = false;
            try
            {
                // dataPath temporarily holds the unit's parent so the storage root can be taken as
                // its parent in the next step.
                sSoftwareServiceInfo.dataPath = LongPath.GetDirectoryName(swUnitInstallPath);
                
                try
                {
                    sSoftwareServiceInfo.storagePath = LongPath.GetDirectoryName(sSoftwareServiceInfo.dataPath);

                    CheckIfPathEndWithBackslashAndAppendIfNot(ref sSoftwareServiceInfo.storagePath);

                    sSoftwareServiceInfo.dataPath = LongPath.GetDirectoryName(swUnitInstallPath);

                    CheckIfPathEndWithBackslashAndAppendIfNot(ref sSoftwareServiceInfo.dataPath);

                    // Uses the same subdirectory name as ReadRegistry, so both routes give the
                    // same layout.
                    sSoftwareServiceInfo.systemSoftwarePath = sSoftwareServiceInfo.storagePath + "SystemSoftware\\";

                    Logger.Out("Set software service settings from software unit install path {0}:", swUnitInstallPath);
                    Logger.Out("  storage path={0}", sSoftwareServiceInfo.storagePath);
                    Logger.Out("  software unit path={0}", sSoftwareServiceInfo.dataPath);
                    Logger.Out("  system software path={0}", sSoftwareServiceInfo.systemSoftwarePath);

                    result = true;
                }
                catch (Exception)
                {
                    Logger.Out("Failed to get parent directory of software service data path {0}", swUnitInstallPath);
                }
            }
            catch (Exception)
            {
                Logger.Out("Failed to get parent directory of software unit install path {0}", swUnitInstallPath);
            }

            return result;
        }

        /// <summary>
        /// A unit directory counts as complete only if meta.xml exists and GetSwUnitVersionInfo can
        /// read a known root plus Identifier, Version and Platform from it; CopySwUnit uses this to
        /// tell a finished install from a leftover partial copy.
        /// </summary>
        private static bool CheckSwUnitContent(string swUnitPath)
        {
            // mandatory meta file missing?
            string checkPath = swUnitPath + "\\" + cSwUnitMetaXmlFile;
            // Checked separately from GetSwUnitVersionInfo so that the last error text names the
            // missing file.
            if (!LongPathFile.Exists(checkPath))
            {
                sLastErrorInfo = "Missing file " + cSwUnitMetaXmlFile + " in " + swUnitPath;
                Logger.Out(sLastErrorInfo);

                return false;
            }

            // meta file exists, check if meta file contains swUnitType
            string swUnitIdentifier = string.Empty;
            string swUnitVersion = string.Empty;
            string swUnitType = string.Empty;
            string swUnitPlatform = string.Empty;

            if (!GetSwUnitVersionInfo(swUnitPath, out swUnitIdentifier, out swUnitVersion, out swUnitType, out swUnitPlatform))
            {
                sLastErrorInfo = "Get software unit " + swUnitPath + " version info failed (check content)";
                Logger.Out(sLastErrorInfo);

                return false;
            }

            return true;
        }

        /// <summary>
        /// targetPath is storePath + swUnitName, so storePath must end with a separator, as
        /// dataPath does. A valid existing target yields eResultAlreadyInstalled with
        /// dataCopyStarted false, so InstallSwUnit's rollback never deletes a unit it did not copy.
        /// An invalid existing target is deleted and then copied over.
        /// </summary>
        private static TResult CopySwUnit(
            string sourcePath, 
            string storePath, 
            string swUnitName, 
            out string targetPath, 
            out bool dataCopyStarted)
        {
            TResult result = TResult.eResultOk;
            dataCopyStarted = false;

            targetPath = storePath + swUnitName;

            // target dir exists and content is ok (meta file exists)?
            bool targetExits = LongPathDirectory.Exists(targetPath);
            if (targetExits)
            {
                if (CheckSwUnitContent(targetPath))
                {
                    sLastErrorInfo = swUnitName + " already exists in " + storePath;
                    Logger.Out(sLastErrorInfo);

                    result = TResult.eResultAlreadyInstalled;
                }
                else
                {
                    Logger.Out("CopySwUnit {0} delete existing directory {1} due to invalid content", swUnitName, targetPath);
                    // A failed delete is only logged; the copy then runs into whatever remains of
                    // the old directory.
                    if (DirectoryUtil.DeleteDirectory(targetPath, true))
                    {
                        Logger.Out("CopySwUnit {0} delete existing directory {1} ok", swUnitName, targetPath);
                    }
                    else
                    {
                        Logger.Out("CopySwUnit {0} delete existing directory {1} failed", swUnitName, targetPath);
                    }
                    // Marking the target absent sends the invalid-content case into the copy
                    // branch below.
                    targetExits = false;
                }
            }

            if (!targetExits)
            {
                // continue at directory copy

                dataCopyStarted = true;
                try
                {
                    // Passes the shared filter list so that the listed top-level files are left
                    // out of the copy.
                    if (DirectoryUtil.CopyDirectory(sourcePath, targetPath, true, sSwUnitMainDirFileFilterList))
                    {
                        Logger.Out("Copied {0} to {1}", sourcePath, targetPath);
                    }
                    else
                    {
                        sLastErrorInfo = "Copy " + sourcePath + " to " + targetPath + " failed";
                        Logger.Out(sLastErrorInfo);

                        result = TResult.eResultCopySoftwareUnitFailed;
                    }
                }
                catch (Exception ex)
                {
                    sLastErrorInfo = "Copy " + sourcePath + " to " + targetPath + " failed";
                    
                    Logger.Out(sLastErrorInfo);
                    Logger.Out("Exception:");
                    Logger.Out(ex.ToString());
                    
                    result = TResult.eResultCopySoftwareUnitFailed;
                }
            }

            return result;
        }

        /// <summary>
        /// A system software directory that already exists is left as it is. A new one is filled
        /// with links to data-path units named like the entries of the patch base directory.
        /// Example: base "SystemSoftware\Base1" holding "A_1.0_x64" and "B_2.0" gives the new
        /// directory links "A_1.0_x64" and "B_2.0", each pointing at dataPath plus that name.
        /// </summary>
        private static TResult CreateSystemVersion(string systemSoftwareDir,
            string patchBaseSystemSoftwareDir,
            out bool systemSoftwareDirCreateStarted)
        {
            TResult result = TResult.eResultOk;
            systemSoftwareDirCreateStarted = false;

            // create directory in ProgramData directory, e.g. C:\ProgramData\3S - Smart Software Solutions\CODESYS\DVICServices\SystemSoftware\MySysSw01
            //   create it only if not exists, it is not a error situration
            //   synchronize system the directory wit the systemversion base directory
            //     if the directory was new instanciated
            if (LongPathDirectory.Exists(systemSoftwareDir))
            {
                Logger.Out("System version directory {0} already exists", systemSoftwareDir);
            }
            else
            {
                // Set before the create attempt, so InstallSwUnit's rollback removes the directory
                // and its entries if any later step fails.
                systemSoftwareDirCreateStarted = true;

                try
                {
                    LongPathDirectory.CreateDirectory(systemSoftwareDir, true, false);
                    Logger.Out("Created system version directory {0}", systemSoftwareDir);
                }
                catch (Exception ex)
                {
                    sLastErrorInfo = "Create directory " + systemSoftwareDir + " failed";

                    Logger.Out(sLastErrorInfo);
                    Logger.Out("Exception: ");
                    Logger.Out(ex.ToString());

                    result = TResult.eResultCreateSystemSoftwareDirFailed;
                }
            }

            // add patchbase systemsoftware to new systemsoftware
            if ((result == TResult.eResultOk)
                && systemSoftwareDirCreateStarted
                && (patchBaseSystemSoftwareDir.Length > 0)
                && LongPathDirectory.Exists(patchBaseSystemSoftwareDir))
            {
                try
                {
                    var patchBaseSoftwareUnitDirectoryList = LongPathDirectory.GetDirectories(patchBaseSystemSoftwareDir, "*",
                        System.IO.SearchOption.TopDirectoryOnly);

                    foreach (String path in patchBaseSoftwareUnitDirectoryList)
                    {
                        // entry from patch base system software directory (can be a symlink or standart dir)
                        string entryName = path.Split(Path.DirectorySeparatorChar).Last();
                        string sourcePath = sSoftwareServiceInfo.dataPath + entryName;
                        
                        // No version check and no base flag: the new directory holds nothing yet
                        // to replace, and no registry keys are removed.
                        result = LinkSwUnit(systemSoftwareDir,
                                            entryName,
                                            sourcePath,
                                            false,
                                            false);

                        // The first failed link stops the loop; links created so far stay until
                        // InstallSwUnit's rollback removes them.
                        if (result != TResult.eResultOk)
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    sLastErrorInfo = "Browse directory " + patchBaseSystemSoftwareDir + " failed";

                    Logger.Out(sLastErrorInfo);
                    Logger.Out("Exception: ");
                    Logger.Out(ex.ToString());

                    // A browse exception is reported with the same code as a failed directory
                    // create.
                    result = TResult.eResultCreateSystemSoftwareDirFailed;
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes the key SoftwareUnits\&lt;system software&gt;\&lt;platform&gt;\&lt;unit id&gt;
        /// under HKLM in the 32-bit view, matching each level case-insensitively. result is never
        /// changed, so delete failures show only in the log; an empty system software name returns
        /// at once.
        /// </summary>
        private static TResult RegistryRemoveSwUnitFromSystemVersion(string systemSoftwareName, string swUnitId, string swUnitPlatform)
        {
            TResult result = TResult.eResultOk;

            if (string.IsNullOrEmpty(systemSoftwareName))
            {
                return TResult.eResultOk;
            }

            // Lets the first matching unit id end all three nested loops.
            bool continueProcess = false;

            using (RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey softwareUnitsKey = localMachineKey.OpenSubKey("SOFTWARE\\Talteto Automation\\EVVARIO\\SoftwareUnits"))
            foreach (string systemSoftwareId2 in softwareUnitsKey.GetSubKeyNames())
            {
                if (systemSoftwareId2.Equals(systemSoftwareName, StringComparison.InvariantCultureIgnoreCase) != true)
                {
                    continue;
                }

                using (RegistryKey systemSoftwareKey = softwareUnitsKey.OpenSubKey(systemSoftwareId2))
                foreach (string platform2 in systemSoftwareKey.GetSubKeyNames())
                {
                    if (platform2.Equals(swUnitPlatform, StringComparison.InvariantCultureIgnoreCase) != true)
                    {
                        continue;
                    }

                    using (RegistryKey platformKey = systemSoftwareKey.OpenSubKey(platform2))
                    foreach (string swId2 in platformKey.GetSubKeyNames())
                    {
                        if (swId2.Equals(swUnitId, StringComparison.InvariantCultureIgnoreCase) != true)
                        {
                            continue;
                        }

                        // delete Computer\HKEY_LOCAL_MACHINE\SOFTWARE\Talteto Automation\EVVARIO\SoftwareUnits\<systemSoftwareID>\<platform>\<swId>
                        try
                        {
                            Logger.Out(String.Format("Delete registry key SoftwareUnits.{0}.{1}.{2}", systemSoftwareName, swUnitPlatform, swUnitId));

                            // The key enumerated above was opened read-only; a writable handle is
                            // needed to delete below it.
                            // false: a key that vanished meanwhile is not an error.
                            using (RegistryKey systemSoftwarePlatformKey = systemSoftwareKey.OpenSubKey(platform2, true))
                                systemSoftwarePlatformKey.DeleteSubKeyTree(swUnitId, false);
                        }
                        catch (Exception ex)
                        {
                            Logger.Out(String.Format("Delete registry key SoftwareUnits.{0}.{1}.{2} failed with: {3}", systemSoftwareName, swUnitPlatform, swUnitId, ex.Message));
                        }

                        // Set even when the delete threw, so the search also ends after a failed
                        // attempt.
                        continueProcess = true;

                        break;
                    }

                    if (continueProcess)
                    {
                        break;
                    }
                }

                if (continueProcess)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Adds swUnitTargetPath to a system software directory as a directory symlink named
        /// swUnitName. With checkSwUnitVersion, an entry for the same unit with another version is
        /// deleted first; with equal versions no link is made. If an entry named swUnitName already
        /// exists, it returns eResultAlreadyInstalled without linking.
        /// </summary>
        private static TResult LinkSwUnit(string systemSoftwareDir,
                                          string swUnitName,
                                          string swUnitTargetPath,
                                          bool checkSwUnitVersion,
                                          bool sysSwBaseVersionUsed)
        {
            bool linkToSwUnit = true;
            TResult result = TResult.eResultOk;

            // The system software name is the last path segment, e.g.
            // "D:\Store\SystemSoftware\Sys1" gives "Sys1"; it is used in messages and as the
            // registry key name.
            string systemSoftwareName = systemSoftwareDir.Split(Path.DirectorySeparatorChar).Last();
            string swUnitLinkPath = systemSoftwareDir + "\\" + swUnitName;

            // get new sw unit values from meta files
            string newSwUnitVersion;
            string newSwUnitIdentifier;
            string newSwUnitType;
            string newSwUnitPlatform;
            // Metadata is read from the link target, the unit copy under dataPath, so that copy
            // must exist before linking.
            if (!GetSwUnitVersionInfo(swUnitTargetPath, out newSwUnitIdentifier, out newSwUnitVersion, out newSwUnitType, out newSwUnitPlatform))
            {
                sLastErrorInfo = "Get software unit " + swUnitTargetPath + " version info failed (link)";
                Logger.Out(sLastErrorInfo);

                return TResult.eResultInvalidArgument;
            }

            // version directory exists?
            if (LongPathDirectory.Exists(swUnitLinkPath))
            {
                sLastErrorInfo = "Software unit " + swUnitName + " already registered in system version " + systemSoftwareName;
                Logger.Out(sLastErrorInfo);

                result = TResult.eResultAlreadyInstalled;

                // directory already registered in this system -> copy not needed
                linkToSwUnit = false;
            }
            else if (checkSwUnitVersion)
            {
                // we also need to check if there is an other software unit that can be overwritten or should be removed insead
                try
                {
                    var existingSwUnitDirectoryList = LongPathDirectory.GetDirectories(systemSoftwareDir, "*",
                        System.IO.SearchOption.TopDirectoryOnly);

                    foreach (String existingSwUnit in existingSwUnitDirectoryList)
                    {
                        // read product info from meta.xml
                        string existSwUnitVersion = string.Empty;
                        string existSwUnitIdentifier = string.Empty;
                        string existSwUnitType = string.Empty;
                        string existSwUnitPlatform = string.Empty;

                        bool deleteExists = false;
                        bool deleteExistsContinue = false;

                        if (GetSwUnitVersionInfo(existingSwUnit, out existSwUnitIdentifier, out existSwUnitVersion, out existSwUnitType, out existSwUnitPlatform))
                        {
                            // same identifier?
                            if ((existSwUnitIdentifier == newSwUnitIdentifier)
                                // same type?
                                && (existSwUnitType == newSwUnitType)
                                // same platform?
                                && ((existSwUnitPlatform == newSwUnitPlatform) || newSwUnitPlatform.Equals("any", StringComparison.InvariantCultureIgnoreCase)))
                            {
                                deleteExists = true;

                                // compare versions
                                int compareResult = String.Compare(existSwUnitVersion, newSwUnitVersion, StringComparison.OrdinalIgnoreCase);

                                // With equal versions the existing entry is kept and no new link
                                // is made; result stays eResultOk, and the loop ends because
                                // deleteExists is set.
                                if (compareResult == 0)
                                {
                                    // same identifier, same type and same version, already installed -> copy not needed
                                    linkToSwUnit = false;

                                    // no file deleted, new file stays, new files always need a systemversion registration in registry
                                    // linkToSwUnit indicates if a registration shall be done in registry
                                }
                                else if (compareResult < 0)
                                {
                                    Logger.Out("{0} installed {1}, downgrade to {2}", newSwUnitIdentifier, newSwUnitVersion, existSwUnitVersion);

                                    // new version is newer or versiondifference is too big, delete existing, copy new version
                                    deleteExistsContinue = true;
                                }
                                else
                                {
                                    Logger.Out("{0} installed {1}, upgrade to {2}", newSwUnitIdentifier, newSwUnitVersion, existSwUnitVersion);

                                    deleteExistsContinue = true;
                                }

                                // if we remove a old file, we need to remove the systemsoftware version from registry also
                                if (deleteExistsContinue)
                                {
                                    // only for standalone sw update, if patchbase exists software is read from there and this entry is still valid
                                    if (!sysSwBaseVersionUsed
                                        && !newSwUnitPlatform.Equals(existSwUnitPlatform, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        RegistryRemoveSwUnitFromSystemVersion(systemSoftwareName, newSwUnitIdentifier, existSwUnitPlatform);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Entries without a readable meta.xml are never deleted or matched;
                            // they are only logged.
                            string swUnitInSystemSwName = existingSwUnit.Split(Path.DirectorySeparatorChar).Last();
                            Logger.Out("Warning, failed to get software unit version info of {0}", swUnitInSystemSwName);
                        }

                        // delete directory
                        if (deleteExistsContinue)
                        {
                            // A successful delete ends the search. A failed one sets the error,
                            // and the loop still ends through deleteExists, so at most one
                            // existing entry is ever handled.
                            if (DirectoryUtil.DeleteDirectory(existingSwUnit, false))
                            {
                                break;
                            }
                            else
                            {
                                sLastErrorInfo = "Delete directory " + existingSwUnit + " failed";
                                Logger.Out(sLastErrorInfo);

                                result = TResult.eResultLinkToSystemSoftwareFailed;
                            }
                        }

                        if (deleteExists)
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    sLastErrorInfo = "Browse directory " + systemSoftwareDir + " failed";

                    Logger.Out(sLastErrorInfo);
                    Logger.Out("Exception: ");
                    Logger.Out(ex.ToString());

                    // A browse exception is reported with the directory-create code and prevents
                    // linking.
                    result = TResult.eResultCreateSystemSoftwareDirFailed;
                }
            }

            // link version linkSource -> linkTarget
            if ((result == TResult.eResultOk) && linkToSwUnit)
            {
                String arg = "/c mklink /D \"" + swUnitLinkPath + "\" \"" + swUnitTargetPath + "\"";

                // The quote check runs first, so cmd.exe is never started for a path containing a
                // quote; only a return value of 0 counts as success.
                if (IsQuoteFree(swUnitLinkPath, swUnitTargetPath) && (OsExecute.CommandSyncOut("cmd.exe", arg) == 0))
                {
                    Logger.Out("Created symlink for {0} in system version {1}", swUnitName, systemSoftwareName);
                }
                else
                {
                    sLastErrorInfo = "Register " + swUnitName + " in system version " + systemSoftwareName + " failed";
                    Logger.Out(sLastErrorInfo);

                    result = TResult.eResultLinkToSystemSoftwareFailed;
                }
            }

            return result;
        }

        /// <summary>
        /// The list is stored by reference and used by later copies and size counts until it is
        /// replaced; null turns filtering off.
        /// </summary>
        static public void SetSwUnitMainDirFileFilterList(List<string> filterList)
        {
            sSwUnitMainDirFileFilterList = filterList;
        }

        /// <summary>
        /// Sums file lengths recursively. Files in the filter list are skipped only at the top
        /// level. Example: top level a.bin 100 bytes plus a filtered 10-byte file, sub\b.bin 50
        /// bytes gives 150. An exception in a directory's file loop drops the rest of that
        /// directory, including its subdirectories, from the total; it does not fail the call.
        /// </summary>
        static public long SwUnitDirSize(string path)
        {
            long size = 0;

            // The increment and the decrement at the end both sit outside the try blocks, so the
            // level stays balanced even when a directory throws.
            sSwUnitDirSizeLevel++;

            // search file in folder
            try
            {
                var files = LongPathDirectory.EnumerateFiles(path, null, SearchOption.TopDirectoryOnly);

                foreach (var file in files)
                {
                    bool ignoreFile = false;

                    if (sSwUnitDirSizeLevel == 1)
                    {
                        if (sSwUnitMainDirFileFilterList != null)
                        {
                            string lFileName = LongPath.GetFileName(file);

                            if (sSwUnitMainDirFileFilterList.Any(filterFile => filterFile == lFileName))
                            {
                                Logger.Out("Get directory size file {0} filtered", lFileName);
                                ignoreFile = true;
                            }
                        }
                    }
                    
                    // file is used by cmd cid -> authorized access required
                    if (!ignoreFile)
                    {
                        using (var lStream = LongPathFile.Open(file, FileMode.Open))
                        {
                            size += lStream.Length;
                        }
                    }
                }

                try
                {
                    // search subdirectory
                    var subDirectories = LongPathDirectory.EnumerateDirectories(path, null, SearchOption.TopDirectoryOnly);

                    foreach (var subDir in subDirectories)
                    {
                        size += SwUnitDirSize(subDir);
                    }
                }
                catch
                {
                    // ignore
                }
            }
            catch
            {
                // ignore
            }

            sSwUnitDirSizeLevel--;

            return size;
        }

        /// <summary>
        /// Must be called from outside SwUnitDirSize so that the level starts at 0 and the filter
        /// applies to swUnitSourcePath's own files.
        /// </summary>
        static public long GetSwUnitSize(string swUnitSourcePath)
        {
            long size = SwUnitDirSize(swUnitSourcePath);

            Logger.Out("Software unit size= {0}byte", size.ToString());

            return size;
        }

        /// <summary>
        /// Null or empty gives false; otherwise the match is case-insensitive, so "X64" is known
        /// and "ia64" is not.
        /// </summary>
        static public bool PlatformIsKnown(string swUnitPlatform)
        {
            bool result =
                !string.IsNullOrEmpty(swUnitPlatform)
                &&
                sKnownPlatforms.Any(fPlatform => string.Compare(swUnitPlatform, fPlatform, StringComparison.OrdinalIgnoreCase) == 0);

            return result;
        }

        /// <summary>
        /// Example: "Drv", "1.2", "x64" gives "Drv_1.2_x64"; an empty or unknown platform gives
        /// "Drv_1.2". A known platform keeps the caller's casing, so "X64" gives "Drv_1.2_X64".
        /// Install and uninstall both use this name, so both must get the same three values.
        /// </summary>
        static public string BuildSwUnitTargetDirName(string swUnitId, string swUnitVersion, string swUnitPlatform)
        {
            string result = swUnitId + "_" + swUnitVersion;

            if (PlatformIsKnown(swUnitPlatform))
            {
                result += "_" + swUnitPlatform;
            }

            return result;
        }

        /// <summary>
        /// Ordinal, case-sensitive match; of the accepted root names, only "SoftwareUnit" does not
        /// qualify.
        /// </summary>
        private static bool SoftwareUnitCanBeUsedAsSystemSoftware(string swUnitType)
        {
            return (string.CompareOrdinal(swUnitType, cMetaXmlRootNodeDeviceSoftware) == 0)
                || (string.CompareOrdinal(swUnitType, cMetaXmlRootNodeMachineSoftware) == 0)
                || (string.CompareOrdinal(swUnitType, cMetaXmlRootNodeMachineBackup) == 0);
        }

        /// <summary>
        /// Order: read metadata, validate the source, resolve paths, copy into dataPath, choose or
        /// derive the system software name, create that directory, link the unit, then roll back on
        /// failure. Each step runs only while result is eResultOk.
        /// </summary>
        static public TResult InstallSwUnit()
        {
            TResult result = TResult.eResultOk;
            bool dataCopyStarted = false;
            bool systemSoftwareDirCreateStarted = false;
            string swUnitTargetDirName = string.Empty;
            string swUnitTargetPath = string.Empty;
            string systemSoftwareDir = string.Empty;
            string systemSoftwareBaseDir = string.Empty;

            // The static properties are copied into locals, so replacing systemSoftwareName below
            // does not change SystemVersion.
            string swUnitSourcePath = InstallSourcePath;
            string systemSoftwareName = SystemVersion;
            string systemSoftwareBaseName = SystemVersionBase;

            Logger.Out("Install software unit request: ");
            Logger.Out("  Software unit source path={0}", swUnitSourcePath);
            Logger.Out("  System software name={0}", systemSoftwareName);
            Logger.Out("  Patch base system software name={0}", systemSoftwareBaseName);

            string swUnitVersion = string.Empty;
            string swUnitIdentifier = string.Empty;
            string swUnitType = string.Empty;
            string swUnitPlatform = string.Empty;
            // Metadata is read before the directory check, so a missing source directory already
            // fails here with eResultInvalidArgument, since its meta.xml cannot exist.
            if (!GetSwUnitVersionInfo(swUnitSourcePath, out swUnitIdentifier, out swUnitVersion, out swUnitType, out swUnitPlatform))
            {
                sLastErrorInfo = "Get software unit " + swUnitSourcePath + " version info failed (install)";
                Logger.Out(sLastErrorInfo);

                return TResult.eResultInvalidArgument;
            }

            swUnitTargetDirName = BuildSwUnitTargetDirName(swUnitIdentifier, swUnitVersion, swUnitPlatform);
            if (swUnitTargetDirName.Length <= 0)
            {
                sLastErrorInfo = "Couldn't detect software unit directory name from " + swUnitSourcePath;
                Logger.Out(sLastErrorInfo);

                return TResult.eResultInvalidArgument;
            }

            // we need a existing source directory
            if (!LongPathDirectory.Exists(swUnitSourcePath))
            {
                sLastErrorInfo = "Software unit source directory " + swUnitSourcePath + " does not exist";

                Logger.Out(sLastErrorInfo);

                return TResult.eResultSwUnitDirNotExists;
            }

            if (!CheckSwUnitContent(swUnitSourcePath))
            {
                return TResult.eResultInvalidArgument;
            }

            // registry entry read needed
            // if (target system is configured) || (system software version patch is needed)
            if (!sRegistryRead)
            {
                result = ReadRegistry();
                if (result != TResult.eResultOk)
                {
                    return result;
                }
            }

            // check software base if exists
            if (systemSoftwareBaseName.Length > 0)
            {
                // The base name is relative to systemSoftwarePath and must name an existing
                // directory; otherwise the install stops before anything is copied.
                systemSoftwareBaseDir = sSoftwareServiceInfo.systemSoftwarePath + systemSoftwareBaseName;

                if (!LongPathDirectory.Exists(systemSoftwareBaseDir))
                {
                    sLastErrorInfo = "Patch base Software Version directory " + systemSoftwareBaseName + " does not exist";

                    Logger.Out(sLastErrorInfo);

                    return TResult.eResultInvalidArgument;
                }
            }

            // copy software unit directory to $(ProgrammData)\3S - Smart Software Solutions\CODESYS\DVICServices\Data
            result = CopySwUnit(swUnitSourcePath,
                                sSoftwareServiceInfo.dataPath,
                                swUnitTargetDirName,
                                out swUnitTargetPath,
                                out dataCopyStarted);

            // handle already installed
            if (result == TResult.eResultAlreadyInstalled
                &&
                // version link is still needed
                systemSoftwareName.Length > 0)
            {
                result = TResult.eResultOk;
            }

            // With no system software name, a unit whose type qualifies becomes its own system
            // software. Example: DeviceSoftware "Drv_1.2_x64" gets "SystemSoftware\Drv_1.2_x64"
            // holding a link to itself. A "SoftwareUnit" type with no name stops after the copy,
            // with eResultOk or eResultAlreadyInstalled.
            if (((result == TResult.eResultOk) || (result == TResult.eResultAlreadyInstalled))
                 &&
                 (systemSoftwareName.Length == 0)
                 &&
                 SoftwareUnitCanBeUsedAsSystemSoftware(swUnitType))
            {
                // create system software using software unti name
                systemSoftwareName = swUnitTargetDirName;
                Logger.Out("Set system software name to software unit name {0}", swUnitTargetDirName);

                if (result == TResult.eResultAlreadyInstalled)
                {
                    result = TResult.eResultOk;
                }
            }

            // create directory in ProgramData directory, e.g. C:\ProgramData\3S - Smart Software Solutions\CODESYS\DVICServices\SystemSoftware\MySysSw01
            //   create it only if not exists, it is not a error situration
            //   synchronize system the directory wit the systemversion base directory
            //     if the directory was new instanciated
            if ((result == TResult.eResultOk) &&
                systemSoftwareName.Length > 0)
            {
                systemSoftwareDir = sSoftwareServiceInfo.systemSoftwarePath + systemSoftwareName;

                result = CreateSystemVersion(systemSoftwareDir, 
                                             systemSoftwareBaseDir,
                                             out systemSoftwareDirCreateStarted);
            }
            
            // create symlink with path $(ProgramData)\3S - Smart Software Solutions\CODESYS\DVICServices\SystemSoftware\<sysSw>\<swunit>
            // and link it to directory swUnitTargetPath
            if ((result == TResult.eResultOk) &&
                systemSoftwareName.Length > 0)
            {
                // With a patch base in use, LinkSwUnit leaves the registry keys of replaced units
                // in place.
                bool sysSwBaseUsed = (systemSoftwareBaseName.Length > 0);
                result = LinkSwUnit(systemSoftwareDir, swUnitTargetDirName, swUnitTargetPath, true, sysSwBaseUsed);
            }

            // revert changes on error
            switch (result)
            {
                case TResult.eResultOk:
                case TResult.eResultInvalidArgument:
                case TResult.eResultMissingRegEntry:
                case TResult.eResultAlreadyInstalled:
                {
                    // nichts tun
                    break;
                }
                default:
                {
                    // remove only the copied files from install
                    // don't remove files copied from patchbase

                    // delete sub directories
                    if (systemSoftwareDirCreateStarted && LongPathDirectory.Exists(systemSoftwareDir))
                    {
                        // The rollback is best effort: every top-level entry is deleted, then the
                        // directory, and the results are ignored. A directory whose creation failed
                        // has nothing to delete.
                        var subDirectories = LongPathDirectory.EnumerateDirectories(systemSoftwareDir, null, SearchOption.TopDirectoryOnly);

                        foreach (var systemSubDir in subDirectories)
                        {
                            DirectoryUtil.DeleteDirectory(systemSubDir, false);
                        }

                        // no deletion error aborts -> best effort
                        DirectoryUtil.DeleteDirectory(systemSoftwareDir, false);
                    }

                    // dataCopyStarted is false when a valid copy already existed, so only a copy
                    // made by this call is deleted.
                    if (dataCopyStarted)
                    {
                        // no deletion error aborts -> best effort
                        DirectoryUtil.DeleteDirectory(swUnitTargetPath, true);
                    }

                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Unlike InstallSwUnit, takes its inputs as parameters. Removes the unit's link from the
        /// system software directory, deletes that directory when it is empty or the registry shows
        /// it holds only this unit, then deletes the data copy unless another installed product
        /// still needs the same version.
        /// </summary>
        static public TResult UninstallSwUnit(string swUnitId,
                                              string swUnitVersion,
                                              string swUnitPlatform,
                                              string systemSoftwareName,
                                              string systemSoftwareBaseName,
                                              string swUnitInstallPath)
        {
            TResult result = TResult.eResultOk;
            Boolean doUnlink = false;

            Logger.Out("Uninstall software unit request: ");
            Logger.Out("  Software unit identifier={0}", swUnitId);
            Logger.Out("  Software unit version={0}", swUnitVersion);
            Logger.Out("  Software unit platform={0}", swUnitPlatform);
            Logger.Out("  System software name={0}", systemSoftwareName);

            if (!string.IsNullOrEmpty(systemSoftwareBaseName))
            {
                Logger.Out("  System software base name={0}", systemSoftwareBaseName);
            }

            // Must match the name InstallSwUnit built, so the same identifier, version and
            // platform have to be passed.
            string swUnitTargetDirName = BuildSwUnitTargetDirName(swUnitId, swUnitVersion, swUnitPlatform);

            // registry entry read needed
            // if (target system is configured) || (system software version patch is needed)
            if (!sRegistryRead)
            {
                // If the registry gives no usable storage root, an existing install path is used
                // to infer it; without either, the registry error is returned before anything is
                // removed.
                result = ReadRegistry();
                if (result != TResult.eResultOk)
                {
                    bool swServiceStgKnown = false;
                    if (swUnitInstallPath.Length > 0)
                    {
                        if (LongPathDirectory.Exists(swUnitInstallPath))
                        {
                            swServiceStgKnown = SetSoftwareServiceSettingsFromInstallPath(swUnitInstallPath);
                        }
                    }

                    if (swServiceStgKnown)
                    {
                        result = TResult.eResultOk;
                    }
                    else
                    {
                        Logger.Out("Uninstall software unit aborted, software service storage path unknown");

                        return result;
                    }
                }
            }

            // delete symlink systemversion
            if ((result == TResult.eResultOk) && (systemSoftwareName.Length == 0))
            {
                // get sw unit type

                string metaXmlSwUnitType = "";
                string metaXmlSwUnitVersion = "";
                string metaXmlSwUnitIdentifier = "";
                string metaXmlSwUnitPlatform = "";

                if (GetSwUnitVersionInfo(sSoftwareServiceInfo.dataPath + swUnitTargetDirName,
                                         out metaXmlSwUnitIdentifier,
                                         out metaXmlSwUnitVersion,
                                         out metaXmlSwUnitType,
                                         out metaXmlSwUnitPlatform))
                {
                    if (SoftwareUnitCanBeUsedAsSystemSoftware(metaXmlSwUnitType))
                    {
                        // uninstall created system software using software unit name
                        Logger.Out("Temporary set system software name to software unit name {0}", swUnitTargetDirName);
                        // Temporary: cleared again at the end of this block, so the
                        // InstalledProducts check below compares against an empty system name.
                        systemSoftwareName = swUnitTargetDirName;
                        doUnlink = true;
                    }
                }
            }

            // software unit used as system software?
            if (systemSoftwareName.Length > 0)
            {
                // search in $(ProgramData)\3S - Smart Software Solutions\CODESYS\DVICServices\SystemSoftware

                string systemSoftwareDir = sSoftwareServiceInfo.systemSoftwarePath + systemSoftwareName;

                if (LongPathDirectory.Exists(systemSoftwareDir))
                {
                    // delete symlink for given sw unit id in systemversion directory

                    // symlink exists?
                    string swUnitLinkPath = systemSoftwareDir + "\\" + swUnitTargetDirName;
                    // A missing link is only logged and leaves result unchanged.
                    if (LongPathDirectory.Exists(swUnitLinkPath))
                    {
                        // delete only the symlink, not the content of the target path
                        string arg = "/c rmdir \"" + swUnitLinkPath + "\"";

                        // -1 marks a path rejected by the quote check and appears in the error
                        // text.
                        int cmdResult = IsQuoteFree(swUnitLinkPath) ? OsExecute.CommandSyncOut("cmd.exe", arg) : -1;
                        if (cmdResult == 0)
                        {
                            Logger.Out("Uninstall software unit {0}, deleted symlink {1}", swUnitTargetDirName, swUnitLinkPath);
                        }
                        else
                        {
                            sLastErrorInfo = "Uninstall software unit " + swUnitTargetDirName + ", delete symlink " +
                                             swUnitLinkPath + " failed with " + cmdResult.ToString();
                            Logger.Out(sLastErrorInfo);

                            result = TResult.eResultDeleteLinkToSystemSoftwareFailed;
                        }
                    }
                    else
                    {
                        Logger.Out("Uninstall software unit {0}, directory {1} doesn't exist", swUnitTargetDirName, swUnitLinkPath);
                    }

                    // True only when the key SoftwareUnits\<system software> exists in the 32-bit
                    // HKLM view, its platform subkeys all equal swUnitPlatform, and each holds
                    // only subkeys equal to swUnitId (or none). Example: Sys1\x64\Drv for x64/Drv
                    // gives true; adding x64\Other or x86 gives false. It is computed only when a
                    // base name is given.
                    bool allElementsInPatchSys = false;
                    //Checks systemsoftware version evtl. RegistryRemoveSwUnitFromSystemVersion used instead
                    if (!string.IsNullOrEmpty(systemSoftwareBaseName))
                    {
                        using (RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                                                                              RegistryView.Registry32))
                        using (RegistryKey softwareUnitsKey =
                            localMachineKey.OpenSubKey("SOFTWARE\\Talteto Automation\\EVVARIO\\SoftwareUnits"))
                        foreach (string systemSoftwareId2 in softwareUnitsKey.GetSubKeyNames())
                        {
                            if (systemSoftwareId2.Equals(systemSoftwareName, StringComparison.InvariantCultureIgnoreCase) !=
                                true)
                            {
                                continue;
                            }

                            allElementsInPatchSys = true;

                            using (RegistryKey systemSoftwareKey = softwareUnitsKey.OpenSubKey(systemSoftwareId2))
                            foreach (string platform2 in systemSoftwareKey.GetSubKeyNames())
                            {
                                if (platform2.Equals(swUnitPlatform, StringComparison.InvariantCultureIgnoreCase) != true)
                                {
                                    allElementsInPatchSys = false;
                                    //platform differs -> stop search in this systemversion and remove dir from systemsftware dir
                                    break;
                                }

                                using (RegistryKey platformKey = systemSoftwareKey.OpenSubKey(platform2))
                                foreach (string swId2 in platformKey.GetSubKeyNames())
                                {
                                    if (swId2.Equals(swUnitId, StringComparison.InvariantCultureIgnoreCase) != true)
                                    {
                                        allElementsInPatchSys = false;
                                        break;
                                    }

                                    continue;
                                }

                                if (allElementsInPatchSys)
                                {
                                    continue;
                                }

                                break;
                            }

                            // Only the first key matching the system software name is evaluated.
                            break;
                        }
                    }
                    try
                    {
                        var dirsInSystemSoftware = LongPathDirectory.GetDirectories(systemSoftwareDir, "*",
                                                                                    SearchOption.TopDirectoryOnly);

                        var filesInSystemSoftware = LongPathDirectory.GetFiles(systemSoftwareDir, "*",
                                                                               SearchOption.TopDirectoryOnly);

                        // The directory is removed when empty, or when the registry shows it
                        // belongs only to this unit; remaining top-level entries are deleted
                        // first.
                        if ((dirsInSystemSoftware.Length == 0 && filesInSystemSoftware.Length == 0) ||
                            allElementsInPatchSys)
                        {

                            if (dirsInSystemSoftware.Length != 0)
                            {
                                //is last sw element in systemsoftware -> delete dirs/symlinks and try to delete subdir
                                foreach (var dir in dirsInSystemSoftware)
                                {
                                    LongPathDirectory.Delete(dir, false, false, false, false);
                                }
                            }

                            // A failed removal is only logged; result is unchanged, so the data
                            // copy can still be deleted.
                            if (DirectoryUtil.DeleteDirectory(systemSoftwareDir, false))
                            {
                                Logger.Out("Uninstall software unit {0} from systemsoftware, removed directory {1}",
                                           swUnitTargetDirName, systemSoftwareDir);
                            }
                            else
                            {
                                Logger.Out("Uninstall software unit {0} from systemsoftware, remove directory {1} failed",
                                           swUnitTargetDirName, systemSoftwareDir);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Out("Uninstall software unit {0}, check for remove directory {1} Exception:",
                                   swUnitTargetDirName, systemSoftwareDir);
                        Logger.Out(ex.ToString());
                    }
                }
                else
                {
                    Logger.Out("Uninstall software unit {0}, directory {1} doesn't exist", swUnitTargetDirName, systemSoftwareDir);
                }

                // Restores the empty name that was replaced above.
                if (doUnlink)
                {
                    systemSoftwareName = string.Empty;
                    Logger.Out("Clear system software name (emptry string)");
                }
            }

            // check for software unit registered in other installed software units using same software component
            // e.g. software component "TechnologyCPUIEC" for software unit "TechnologyCPUIEC-Machine" and "TechnologyCPUIEC-Laser"
            bool swUnitExistInOtherInstalledProducts = false;

            // Subkeys of InstalledProducts\<unit id> are full versions such as "1.2 in Sys1", or
            // just "1.2". Any entry with the same unit version and a different system name keeps
            // the data copy. Example: uninstalling 1.2 from Sys1 with entries "1.2 in Sys1" and
            // "1.2 in Sys2" keeps it; an entry "1.2" also keeps it, since its empty system name
            // differs from "Sys1".
            const String regInstalledProducts = "Software\\Talteto Automation\\EVVARIO\\InstalledProducts";

            // Used only in the log message below.
            String fullSwUnitVersion = BuildSwUnitFullVersion(swUnitVersion, systemSoftwareName);

            // Computer\HKEY_LOCAL_MACHINE\SOFTWARE\Talteto Automation\EVVARIO\InstalledProducts
            string regInstalledProductsKey =
                RegistryUtils.GetSoftwareRegistryKeyName(regInstalledProducts);

            // for all software units in registry
            regInstalledProductsKey = LongPath.Combine(regInstalledProductsKey, swUnitId);
            foreach (string entryName in RegistryNative.EnumKeys(RegistryNative.ROOT_KEY.HKEY_LOCAL_MACHINE,
                                                                 regInstalledProductsKey))
            {
                string regSwUnit3Ver;
                string regSwUnit3SysVer;
                SplitSwUnitFullVersion(entryName, out regSwUnit3Ver, out regSwUnit3SysVer);
                if ((swUnitVersion == regSwUnit3Ver) && (systemSoftwareName != regSwUnit3SysVer))
                {
                    Logger.Out("Uninstall software unit {0} {1}, software unit still required in {0} {2}", 
                               swUnitId, fullSwUnitVersion, entryName);
                    // component registered by other software unit(s)
                    swUnitExistInOtherInstalledProducts = true;
                    break;
                }
            }

            // delete sw unit directory
            if ((result == TResult.eResultOk) && !swUnitExistInOtherInstalledProducts)
            {
                string swUnitDataPath = LongPath.Combine(sSoftwareServiceInfo.dataPath, swUnitTargetDirName);
                swUnitDataPath += "\\";

                // some Composite Ids in "C:\ProgramData\CODESYS Software Suite\CODESYS Control Win V3\" have "readonly" attribute set hence set attributes to default for all files
                DirectoryUtil.RemoveFilesReadOnlyAttribute(swUnitDataPath);

                Logger.Out("Uninstall software unit, try to delete directory {0}", swUnitDataPath);
                if (LongPathDirectory.Exists(swUnitDataPath))
                {
                    if (!DirectoryUtil.DeleteDirectory(swUnitDataPath, true))
                    {
                        sLastErrorInfo = "Uninstall software unit " + swUnitTargetDirName + ", delete directory " + swUnitDataPath + " failed";
                        Logger.Out(sLastErrorInfo);
                        result = TResult.eResultDeleteSoftwareUnitFailed;
                    }
                }
                else
                {
                    Logger.Out("Uninstall software unit {0}, directory {1} doesn't exist", swUnitTargetDirName, swUnitDataPath);
                    // A data copy that is already missing is reported as eResultInvalidArgument,
                    // even though nothing is left to delete.
                    result = TResult.eResultInvalidArgument;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the names of the top-level directories under systemSoftwarePath, or an empty
        /// list when the registry gives no path or browsing throws. sRegistryRead is set only on
        /// success, so a failed read is retried on the next call.
        /// </summary>
        static public List<string> GetAvailableSystemVersions()
        {
            List<string> list = new List<string>();

            if (!sRegistryRead)
            {
                sRegistryRead = (ReadRegistry() == TResult.eResultOk);
            }

            if ((sSoftwareServiceInfo.systemSoftwarePath.Length > 0) && LongPathDirectory.Exists(sSoftwareServiceInfo.systemSoftwarePath))
            {
                // search for subdirectories
                try
                {
                    var subDirectories = LongPathDirectory.GetDirectories(sSoftwareServiceInfo.systemSoftwarePath, "*", SearchOption.TopDirectoryOnly);

                    foreach (var systemSubDir in subDirectories)
                    {
                        string systemVersionName = systemSubDir.Split(Path.DirectorySeparatorChar).Last();
                        list.Add(systemVersionName);
                    }
                }
                catch
                {
                    // ignore
                }
            }

            return list;
        }

        static public String GetLastErrorInfo()
        {
            return sLastErrorInfo;
        }

        /// <summary>
        /// One entry per top-level entry of the named system version. Metadata is read through each
        /// entry's path, so for links it comes from the linked unit copy.
        /// </summary>
        static public List<TSoftwareUnitInfo2> GetSystemVersionSwUnits(string systemVersionName)
        {
            List<TSoftwareUnitInfo2> list = new List<TSoftwareUnitInfo2>();

            if (!sRegistryRead)
            {
                sRegistryRead = (ReadRegistry() == TResult.eResultOk);
            }

            if ((sSoftwareServiceInfo.systemSoftwarePath.Length > 0) && LongPathDirectory.Exists(sSoftwareServiceInfo.systemSoftwarePath))
            {
                var systemVersionPath = sSoftwareServiceInfo.systemSoftwarePath + systemVersionName;

                if (LongPathDirectory.Exists(systemVersionPath))
                {
                    // search for platform subdirectories and browse
                    try
                    {
                        var subDirectories = LongPathDirectory.GetDirectories(systemVersionPath, "*", SearchOption.TopDirectoryOnly);

                        foreach (var systemSubDir in subDirectories)
                        {
                            TSoftwareUnitInfo2 swUnitInfo = new TSoftwareUnitInfo2();
                            swUnitInfo.dirName = systemSubDir.Split(Path.DirectorySeparatorChar).Last();

                            if (!GetSwUnitVersionInfo(systemSubDir, out swUnitInfo.identifier, out swUnitInfo.version, out swUnitInfo.type, out swUnitInfo.platform))
                            {
                                // Cleared because identifier or version may already hold values
                                // when a later field fails to parse.
                                swUnitInfo.identifier = "";
                                swUnitInfo.version = "";
                                swUnitInfo.platform = "";
                            }

                            list.Add(swUnitInfo);
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }

            return list;
        }
        
        /// <summary>
        /// Reads &lt;unit&gt;\meta.xml and returns the root element name as type plus the text of
        /// the first Identifier, Version and Platform elements. Outputs start empty; on false,
        /// fields read before the failure keep their values.
        /// </summary>
        public static bool GetSwUnitVersionInfo(string swUnitPath, out string swUnitIdentifier, out string swUnitVersion, out string swUnitType, out string swUnitPlatform)
        {
            swUnitIdentifier = "";
            swUnitVersion = "";
            swUnitType = "";
            swUnitPlatform = "";

            // read version xml
            string metaXmlFile = swUnitPath;
            if (!metaXmlFile.EndsWith("\\", StringComparison.Ordinal))
            {
                metaXmlFile += "\\";
            }
            metaXmlFile += cSwUnitMetaXmlFile;

            if (!LongPathFile.Exists(metaXmlFile))
            {
                Logger.Out("File {0} not exists in software unit {1}", cSwUnitMetaXmlFile, swUnitPath);
                return false;
            }

            XmlDocument doc = new XmlDocument();
            // Without a resolver, DTDs and other external resources referenced by meta.xml are not
            // fetched while loading.
            doc.XmlResolver = null;
            try
            {
                doc.Load(metaXmlFile);
            }
            catch (Exception ex)
            {
                Logger.Out("Failed to load {0}, Exception:", metaXmlFile);
                Logger.Out(ex.ToString());

                return false;
            }

            XmlElement root = doc.DocumentElement;

            // check if root node is knwon		
            bool invalidRootName = true;
            // Exact, case-sensitive comparison of the full element name, so a prefixed root such
            // as "x:SoftwareUnit" is rejected.
            foreach (string cName in sMetaXmlRootNodes)
            {
                if (cName == root.Name)
                {
                    invalidRootName = false;
                    break;
                }
            }

            if (invalidRootName)
            {
                Logger.Out("File {0} contains invalid root element {1}", metaXmlFile, root.Name);
                return false;
            }

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            // Binds the prefix to the empty namespace, so "//metaxml:Identifier" matches
            // Identifier elements with no namespace anywhere in the document, taking the first in
            // document order.
            nsmgr.AddNamespace(cMetaXmlNamespace, "");

            string xpath = "//" + cMetaXmlNamespace + ":" + cMetaXmlIdentifierName;
            try
            {
                XmlNode productIdentifierNode = doc.SelectSingleNode(xpath, nsmgr);
                // A missing element yields a null node and an empty element yields a null
                // FirstChild; both throw and are caught as "not contains node", so each element
                // must have content such as <Version>1.2</Version>.
                swUnitIdentifier = productIdentifierNode.FirstChild.Value;
            }
            catch (Exception)
            {
                Logger.Out("File {0} not contains node {1}", metaXmlFile, xpath);
                return false;
            }

            xpath = "//" + cMetaXmlNamespace + ":" + cMetaXmlVersionName;
            try
            {
                XmlNode productVersionNode = doc.SelectSingleNode(xpath, nsmgr);
                swUnitVersion = productVersionNode.FirstChild.Value;
            }
            catch (Exception)
            {
                Logger.Out("File {0} not contains node {1}", metaXmlFile, xpath);
                return false;
            }

            xpath = "//" + cMetaXmlNamespace + ":" + cMetaXmlPlatformName;
            try
            {
                XmlNode productPlatformNode = doc.SelectSingleNode(xpath, nsmgr);
                swUnitPlatform = productPlatformNode.FirstChild.Value;
            }
            catch (Exception)
            {
                Logger.Out("File {0} not contains node {1}", metaXmlFile, xpath);
                return false;
            }

            swUnitType = root.Name;

            return true;
        }

        /// <summary>
        /// Builds the expected data directory of a unit without checking that it exists. Example:
        /// dataPath "D:\Store\Data\" with Drv/1.2/x64 gives "D:\Store\Data\Drv_1.2_x64". Returns
        /// empty when the registry gives no storage root.
        /// </summary>
        public static string GetSwUnitInstallPath(string swUnitId, string swUnitVersion, string swUnitPlatform)
        {
            string swUnitPath = string.Empty;

            if (!sRegistryRead)
            {
                sRegistryRead = (ReadRegistry() == TResult.eResultOk);
            }

            if (sRegistryRead)
            {
                string dirName = BuildSwUnitTargetDirName(swUnitId, swUnitVersion, swUnitPlatform);
                swUnitPath = sSoftwareServiceInfo.dataPath + dirName;
            }

            return swUnitPath;
        }

        /// <summary>
        /// Once a read has succeeded, the result is cached as true and the registry is not checked
        /// again.
        /// </summary>
        public static bool RequiredComponentSoftwareServiceInstalled()
        {
            if (!sRegistryRead)
            {
                sRegistryRead = (ReadRegistry() == TResult.eResultOk);
            }

            return sRegistryRead;
        }

        /// <summary>
        /// Returns false only when the file is missing. Each field gets whatever Read leaves in
        /// value, and that value is echoed to the console only when Read returns a positive count.
        /// </summary>
        static public bool ReadCfgFile(string cfgFile, ref TConfiguration cfg)
        {
            if (!LongPathFile.Exists(cfgFile))
            {
                return false;
            }

            IniFileAccess iniFile = new IniFileAccess(cfgFile);
            string value;

            if ((iniFile.Read(cCfgSwUnitPath, cCfgSectionSwUnit, out value) > 0))
            {
                Console.WriteLine("{0}.{1}={2}", cCfgSectionSwUnit, cCfgSwUnitPath, value);
            }
            cfg.swUnit.path = value;

            value = string.Empty;
            if ((iniFile.Read(cCfgSysSw, cCfgSectionSwUnit, out value) > 0))
            {
                Console.WriteLine("{0}.{1}={2}", cCfgSectionSwUnit, cCfgSysSw, value);
            }
            cfg.swUnit.systemVersion = value;

            value = string.Empty;
            if ((iniFile.Read(cCfgSysSwBase, cCfgSectionSwUnit, out value) > 0))
            {
                Console.WriteLine("{0}.{1}={2}", cCfgSectionSwUnit, cCfgSysSwBase, value);
            }
            cfg.swUnit.systemVersionBase = value;

            value = string.Empty;
            if ((iniFile.Read(cCfgLogFile, cCfgSectionGeneral, out value) > 0))
            {
                Console.WriteLine("{0}.{1}={2}", cCfgSectionGeneral, cCfgLogFile, value);
            }
            cfg.general.logFile = value;

            return true;
        }

        /// <summary>
        /// Example: "1.2" and "Sys1" give "1.2 in Sys1"; an empty system version gives "1.2".
        /// SplitSwUnitFullVersion reverses this.
        /// </summary>
        static public String BuildSwUnitFullVersion(String swUnitVersion, String systemVersion)
        {
            string swUnitFullVer = swUnitVersion;

            if (systemVersion.Length > 0)
            {
                swUnitFullVer += cVersionDelimiter + systemVersion;
            }
            return swUnitFullVer;
        }

        /// <summary>
        /// Known platforms other than x86 and any become a suffix: "Drv" with "x64" gives
        /// "Drv-x64"; with "x86", "any" or an unknown platform the name stays "Drv".
        /// </summary>
        static public string BuildSwUnitName(string swUnitIdentifier, string swUnitPlatform)
        {
            string swUnitName = swUnitIdentifier;

            if (PlatformIsKnown(swUnitPlatform) &&
                (!string.Equals(swUnitPlatform, "x86", StringComparison.OrdinalIgnoreCase)) &&
                (!string.Equals(swUnitPlatform, "any", StringComparison.OrdinalIgnoreCase)))
            {
                swUnitName += "-" + swUnitPlatform;
            }

            return swUnitName;
        }

        /// <summary>
        /// Reverses BuildSwUnitName: "Drv-x64" with "x64" gives "Drv". The suffix test is
        /// case-sensitive, so "Drv-X64" with "x64" and names without the suffix are returned
        /// unchanged.
        /// </summary>
        static public string GetSwUnitIdentifierFromName(string swUnitName, string swUnitPlatform)
        {
            string swUnitIdentifier = swUnitName;

            if (PlatformIsKnown(swUnitPlatform) &&
                (!string.Equals(swUnitPlatform, "x86", StringComparison.OrdinalIgnoreCase)) &&
                (!string.Equals(swUnitPlatform, "any", StringComparison.OrdinalIgnoreCase)))
            {
                string platformSuffix = "-" + swUnitPlatform;

                if (swUnitName.EndsWith(platformSuffix))
                {
                    // remnove platform suffix to get identifier
                    swUnitIdentifier = swUnitName.Remove(swUnitName.Length - platformSuffix.Length);
                }
            }

            return swUnitIdentifier;
        }

        /// <summary>
        /// Splits at the first delimiter: "1.2 in Sys in X" gives version "1.2" and system "Sys in
        /// X"; with no delimiter the whole string is the version and the system is empty.
        /// </summary>
        static public void SplitSwUnitFullVersion(String fullVersion, out String swUnitVersion, out String systemVersion)
        {
            int pos = fullVersion.IndexOf(cVersionDelimiter);
            if (pos < 0)
            {
                // no delimiter -> no system version
                swUnitVersion = fullVersion;
                systemVersion = String.Empty;
                return;
            }

            swUnitVersion = fullVersion.Substring(0, pos);

            systemVersion = fullVersion.Substring(pos + cVersionDelimiter.Length);
        }

        /// <summary>
        /// Searches InstalledProducts\&lt;unit name&gt;\&lt;full version&gt; for the first key
        /// whose ProductCode equals productCode, then returns the unit name, the full version key
        /// name and that key's Path value. Returns false with empty outputs when nothing matches.
        /// </summary>
        static public bool GetProductInfoFromRegistry(string productCode, out string swUnitName, out string swUnitFullVersion, out string swUnitInstallPath)
        {
            bool result = false;
            swUnitName = string.Empty;
            swUnitFullVersion = string.Empty;
            swUnitInstallPath = string.Empty;

            if (productCode.Length <= 0)
            {
                Logger.Out("Invalid product code {0}", productCode);
                return false;
            }

            // Computer\HKEY_LOCAL_MACHINE\SOFTWARE\Talteto Automation\EVVARIO\InstalledProducts
            string regInstalledProductsKey = RegistryUtils.GetSoftwareRegistryKeyName("Software\\Talteto Automation\\EVVARIO\\InstalledProducts");

            // for all software units in registry
            // e.g. TechnologyCPUIEC
            foreach (string swUnit3Name in RegistryNative.EnumKeys(RegistryNative.ROOT_KEY.HKEY_LOCAL_MACHINE, regInstalledProductsKey))
            {
                // e.g. TechnologyCPUIEC\Computer\HKEY_LOCAL_MACHINE\SOFTWARE\Talteto Automation\EVVARIO\InstalledProducts\TechnologyCPUIEC\1.0.0.0 in 2.2.0.0
                string swUnit3Key = regInstalledProductsKey + "\\" + swUnit3Name;
                foreach (string swUnit3Version in RegistryNative.EnumKeys(RegistryNative.ROOT_KEY.HKEY_LOCAL_MACHINE, swUnit3Key))
                {
                    // e.g. TechnologyCPUIEC\Computer\HKEY_LOCAL_MACHINE\SOFTWARE\Talteto Automation\EVVARIO\InstalledProducts\TechnologyCPUIEC\1.0.0.0
                    string swUnitInstallInfoKey = swUnit3Key + "\\" + swUnit3Version;
                    string curProductCode = RegistryNative.ReadString(
                        RegistryNative.ROOT_KEY.HKEY_LOCAL_MACHINE, 
                                                                      swUnitInstallInfoKey, 
                                                                      "ProductCode");

                    if ((curProductCode.Length > 0) && (productCode.Length > 0))
                    {
                        // When only the stored code starts with a brace, its first and last
                        // characters are dropped, so a stored "{ABC}" matches a given "ABC". A
                        // stored lone "{" becomes empty and matches nothing.
                        if ((curProductCode.Substring(0, 1) == "{") 
                            && 
                            (productCode.Substring (0, 1) != "{"))
                        {
                            // remove brackets
                            try
                            {
                                curProductCode = curProductCode.Remove(curProductCode.Length - 1);
                                curProductCode = curProductCode.Remove(0, 1);
                            }
                            catch
                            {
                                // ignore exception
                            }
                        }
                    }

                    if (curProductCode == productCode)
                    {
                        Logger.Out("found software unit for product code {0}", productCode);
                        Logger.Out("  Software unit name={0}", swUnit3Name);
                        Logger.Out("  Software full unit version={0}", swUnit3Version);
                        Logger.Out("  Registry path={0}", swUnitInstallInfoKey);

                        swUnitName = swUnit3Name;
                        swUnitFullVersion = swUnit3Version;
                        swUnitInstallPath = RegistryNative.ReadString(
                            RegistryNative.ROOT_KEY.HKEY_LOCAL_MACHINE, 
                                                                      swUnitInstallInfoKey, 
                                                                      "Path");

                        result = true;
                        break;
                    }
                }

                if (result)
                {
                    break;
                }
            }

            return result;
        }
    }
}
