/*
 * Works out which software unit this setup handles and feeds it to an MSI-based setup wizard. The
 * constructor collects the unit's data from an Uninstall.ini beside the setup or from command line
 * options and a configuration file. It then derives MSI product, package and upgrade codes from
 * the unit's full name. If a product with that code is installed, uninstall parameters are
 * prepared; otherwise install parameters are checked and stored in static Installer properties and
 * in the MSI command line options. Errors found during construction are queued and thrown only
 * when PrepareSetup runs, before the MSI file is patched. LifecycleAction adds the wizard pages
 * for the chosen mode.
 */
using _3S.CoDeSys.Utilities;
using SharpSetup.Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using SoftwareUnitInstaller;
using SoftwareUnitSetupCommonActions.RegUtils;
using SoftwareUnitSetupCommonActions.Util;

using _Talteto.Setup.Controls.Pages;
using _Talteto.Setup.Core;
using _Talteto.Setup.ProductInformation.Pages;

using SoftwareUnitSetupCommonActions;

namespace _Talteto.Setup.ProductInformation
{
  public class ProductInformation : IProductInformation2
  {
    #region SWUInformation

    /// <summary>
    /// Data collected for one software unit; SWUName holds the unit identifier, while ProductName
    /// and FullName are built from it.
    /// </summary>
    public struct SWUInformation
    {
      internal string SWUName;
      internal string SWUVersion;
      internal string SWUPlatform;
      internal string SWUSystemSoftware;
      internal string SWUSystemSoftwareBase;

      /// <summary>
      /// Built by Installer.BuildSwUnitFullVersion from SWUVersion and SWUSystemSoftware.
      /// </summary>
      internal string FullVersion;
      /// <summary>
      /// The three codes are derived from FullName alone, so equal name, platform, version and
      /// system software give equal codes.
      /// </summary>
      internal string ProductCode;
      internal string UpgradeCode;
      internal string PackageCode;
      internal string ProductName;
      internal string FullName;

      /// <summary>
      /// Source folder of the unit; it stays empty when the Uninstall.ini branch is taken or
      /// reading stops early, and DetermineParameterAtInstall treats empty as an invalid source
      /// path.
      /// </summary>
      internal string SWUInstallDir;
      /// <summary>
      /// Path of the configuration file; empty has the same meaning as SWUInstallDir being empty.
      /// </summary>
      internal string SWUCfgFile;
    }

    #endregion

    #region Fields
    //-----------------------------------------------------------------------------

    private const string cMsiFileName = "SoftwareUnitSetup.msi";

    private const string cDefaultCfgFile = "config.ini";
    private const string cUninstallIniFile = "Uninstall.ini";
    private const string cIniSectionSwUnit = "swunit";
    private const string cIniSwUnitName = "name";
    private const string cIniSwUnitVersion = "version";
    private const string cIniSwUnitPlatform = "platform";
    private const string cIniSysSw = "syssw";
    private const string cIniSysSwBase = "sysswbase";

    /// <summary>
    /// Setup package files that are left out when the unit lies on the package root.
    /// </summary>
    public static readonly string[] sSetupFiles = new[] { "Setup.exe", "data.lpw", "Splash.bmp", "settings.cfg" };

    /// <summary>
    /// Final log path from the LOGFILE option; empty disables the temporary log.
    /// </summary>
    private static string sLogFile = string.Empty;
    /// <summary>
    /// Temporary log written during setup; it is cleared once appended to sLogFile, so the append
    /// runs at most once.
    /// </summary>
    private static string sTmpLogFile = string.Empty;

    /// <summary>
    /// First error found during construction; PrepareSetup throws it.
    /// </summary>
    private static string sQueuedException = string.Empty;

    private SWUInformation mSWUInformation;

    #endregion
    #region Default product information
    //-----------------------------------------------------------------------------
    //
    internal const string cProductBaseName = "Software Unit Setup";
    internal const string cProductName = "Software Unit Setup";
    internal const string cProductFullName = "Software Unit Setup";
    private const string cCompany = "Galvitec Group";
    private const string cVersion = "1.8.2";

    #endregion


    public ProductInformation()
    {
      // LOGFILE must be read before InitLogger, which creates the temporary log only when this
      // value is not empty.
      sLogFile = ReadCommandLineStringOptionValue("LOGFILE", "");
      InitLogger();

      ReadSWUInformation();
      // ReadSWUInformation must run first: the product code tested here is derived from FullName,
      // so an already installed unit with the same name, platform, version and system software is
      // found and the uninstall path is taken. Without a product code (see ReadSWUInformation) the
      // install path is taken and reports the queued error.
      if (!string.IsNullOrEmpty(mSWUInformation.ProductCode)
          && SharpSetup.Base.MsiConnection.IsProductInstalled(new System.Guid(mSWUInformation.ProductCode)))
      {
        Logger.Out("ProductInformation uninstall ini path={0}", UninstallIniPath);
        DetermineParameterAtUninstall();
      }
      else
        DetermineParameterAtInstall();

      // The temporary log path is empty when no LOGFILE option was given, and then no MSI option
      // is passed on.
      if (sTmpLogFile.Length > 0)
      {
        SetMsiOption("SWUNITSETUPLOGFILE", sTmpLogFile);
      }

      // change warning when installing application
      SoftwareUnitSetupCommonActions.RegUtils.RegistryUtils.SetRegistryDword(
        Microsoft.Win32.Registry.CurrentUser,
        @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Persisted",
        SetupFile, 1);
    }

    /// <summary>
    /// Determines the software unit information.
    /// An Uninstall.ini file found beside the setup marks a SW-Unit in a support package and is read.
    /// Otherwise command line parameters and the configuration file are used: SWUNITSOURCEPATH determines the
    /// source folder, from which name, version and platform of the SW-Unit are read.
    /// </summary>
    private void ReadSWUInformation()
    {
      // Both paths start empty so DetermineParameterAtInstall can report a missing configuration
      // or source folder; the Uninstall.ini branch never sets them.
      mSWUInformation = new SWUInformation() { SWUInstallDir = string.Empty, SWUCfgFile = string.Empty };
      if (!string.IsNullOrEmpty(UninstallIniPath) && 
        LongPathFile.Exists(UninstallIniPath)) // support package ?
      {
        // initialize from config file
        var ini = new IniFileAccess(UninstallIniPath);
        string value, swUnitName;
        // swUnitName is kept apart from SWUName because the identifier is formed from name and
        // platform below.
        if (ini.Read(cIniSwUnitName, cIniSectionSwUnit, out swUnitName) > 0)
          System.Console.WriteLine("{0}.{1}={2}", cIniSectionSwUnit, cIniSwUnitName, swUnitName);

        if (ini.Read(cIniSwUnitVersion, cIniSectionSwUnit, out value) > 0)
          System.Console.WriteLine("{0}.{1}={2}", cIniSectionSwUnit, cIniSwUnitVersion, value);

        mSWUInformation.SWUVersion = value;

        if (ini.Read(cIniSwUnitPlatform, cIniSectionSwUnit, out value) > 0)
          System.Console.WriteLine("{0}.{1}={2}", cIniSectionSwUnit, cIniSwUnitPlatform, value);

        mSWUInformation.SWUPlatform = value;

        if (ini.Read(cIniSysSw, cIniSectionSwUnit, out value) > 0)
          System.Console.WriteLine("{0}.{1}={2}", cIniSectionSwUnit, cIniSysSw, value);

        mSWUInformation.SWUSystemSoftware = value;

        if (ini.Read(cIniSysSwBase, cIniSectionSwUnit, out value) > 0)
          System.Console.WriteLine("{0}.{1}={2}", cIniSectionSwUnit, cIniSysSwBase, value);

        mSWUInformation.SWUSystemSoftwareBase = value;

        if (!string.IsNullOrEmpty(swUnitName) && !string.IsNullOrEmpty(mSWUInformation.SWUPlatform))
        {
          // With both name and platform read, the stored name is the identifier built from them;
          // otherwise the raw name is kept.
          mSWUInformation.SWUName = SoftwareUnitInstaller.Installer.GetSwUnitIdentifierFromName(swUnitName, mSWUInformation.SWUPlatform);
        }
        else
        {
          mSWUInformation.SWUName = swUnitName;
        }
      }
      else // root-level sw-unit or support-package ?
      {
        // evaluate command line parameters
        var srcPath = ReadCommandLineStringOptionValue("SWUNITSOURCEPATH", string.Empty);
        // A relative source path with a folder part is resolved against the setup folder.
        if (GetPathRooted(ref srcPath))
          Logger.Out("Modified command line software unit source path to {0}", srcPath);

        mSWUInformation.SWUSystemSoftware = ReadCommandLineStringOptionValue("SYSTEMSOFTWARE", string.Empty);
        mSWUInformation.SWUSystemSoftwareBase = ReadCommandLineStringOptionValue("SYSTEMSOFTWAREBASE", string.Empty);

        var cfgFile = ReadCommandLineStringOptionValue("SWUNITSETUPCFGFILE", string.Empty);
        if (cfgFile.Length > 0 && GetPathRooted(ref cfgFile))
          Logger.Out("Modified setup cfg file path to {0}", cfgFile);

        // An explicitly given configuration file that is missing queues an error and returns
        // before the codes at the end are derived, leaving ProductCode empty.
        if (cfgFile.Length > 0 && !LongPathFile.Exists(cfgFile))
        {
          QueueException("Configuration file '" + cfgFile + " doesn't exist!");
          //  no more action on error, return to main flow to ensure config.ini compatibility
          return;
        }
        // Without the option the default is the setup folder plus config.ini, for example
        // C:\Pkg\config.ini; this file may be missing, and then only command line values are used.
        if (string.IsNullOrEmpty(cfgFile))
          cfgFile = SetupDir + cDefaultCfgFile;

        mSWUInformation.SWUCfgFile = cfgFile;
        if (LongPathFile.Exists(cfgFile))
        {
          Installer.TConfiguration config = new Installer.TConfiguration();
          if (SoftwareUnitInstaller.Installer.ReadCfgFile(cfgFile, ref config))
          {
            // Values in the configuration file replace the command line values only when they are
            // not empty.
            if (config.swUnit.path.Length > 0)
            {
              if (GetPathRooted(ref config.swUnit.path))
                Logger.Out("Modified configured software unit source path to {0}", config.swUnit.path);

              //  path in cfg file has priority over command line path
              srcPath = config.swUnit.path;
            }
            if (config.swUnit.systemVersion.Length > 0)
              mSWUInformation.SWUSystemSoftware = config.swUnit.systemVersion;
            if (config.swUnit.systemVersionBase.Length > 0)
              mSWUInformation.SWUSystemSoftwareBase = config.swUnit.systemVersionBase;
          }
        }
        // With no source path from the command line or the file, the setup folder itself is the
        // unit source, which DetermineParameterAtInstall later detects as a root-level unit.
        if (srcPath.Length <= 0)
          srcPath = SetupDir;

        mSWUInformation.SWUInstallDir = srcPath;
        //  get the software unit version info of selected source path
        string swUnitType;
        // Name, version and platform are read from the unit found in the source folder.
        if (!SoftwareUnitInstaller.Installer.GetSwUnitVersionInfo(srcPath, out mSWUInformation.SWUName, out mSWUInformation.SWUVersion, out swUnitType, out mSWUInformation.SWUPlatform))
        {
          Logger.Out("Software unit source path not valid, product code={0}", mSWUInformation.ProductCode);
        }
      }
      mSWUInformation.FullVersion = SoftwareUnitInstaller.Installer.BuildSwUnitFullVersion(mSWUInformation.SWUVersion, mSWUInformation.SWUSystemSoftware);
      mSWUInformation.ProductName = SoftwareUnitInstaller.Installer.BuildSwUnitName(mSWUInformation.SWUName, mSWUInformation.SWUPlatform);
      // For example, product name "Unit X" and full version "1.2" give the full name "Unit X 1.2".
      mSWUInformation.FullName = mSWUInformation.ProductName + " " + mSWUInformation.FullVersion;
      mSWUInformation.ProductCode = MsiGenerator.GenerateProductCode(mSWUInformation.FullName);
      mSWUInformation.PackageCode = MsiGenerator.GeneratePackageCode(mSWUInformation.FullName);
      mSWUInformation.UpgradeCode = MsiGenerator.GenerateUpgradeCode(mSWUInformation.FullName);
    }

    /// <summary>
    /// Appends the temporary log if PostInstallation has not already done so.
    /// </summary>
    ~ProductInformation()
    {
      AppendTmpLogToLog();
      Logger.Out("ProductInformation destruction");
    }

    #region IProductInformation2 implementation
    //-----------------------------------------------------------------------------
    //
    public Dictionary<string, string> CustomProductInfo
    {
      get
      {
        // A new dictionary is built on each call, so callers see the current values.
        return new Dictionary<string, string>
        {
          {
            "_PRODUCT_NAME", ProductName
          },
          {
            "_SETUP_VERSION", Version
          },
          {
            "ProductCode", mSWUInformation.ProductCode
          }
        };
      }
    }

    public void PrepareSetup()
    {
      // Errors queued during construction surface here, before the MSI file is patched.
      if (!string.IsNullOrEmpty(sQueuedException))
        ThrowException(sQueuedException);

      PatchMsi();
    }

    public void PreInstallation(InstallationMode installMode)
    {
      Logger.Out("PreInstallation with mode={0}", installMode.ToString());
    }

    public void PostInstallation(InstallationMode installMode)
    {
      AppendTmpLogToLog();

      Logger.Out("PostInstallation with mode={0}", installMode.ToString());
    }

    public string ProductBaseName
    {
      get { return cProductBaseName; }
    }

    public string ProductName
    {
      // Falls back to the fixed setup product name when no unit name could be built.
      get { return string.IsNullOrEmpty(mSWUInformation.ProductName) ? cProductName : mSWUInformation.ProductName; }
    }

    public string Version
    {
			// Falls back to the fixed setup version when no unit version was determined.
			get { return string.IsNullOrEmpty(mSWUInformation.FullVersion) ? cVersion : mSWUInformation.FullVersion; }
    }

    public string ProductFullName
    {
			// No fallback here: empty or null when reading stopped before the name was built.
			get { return mSWUInformation.FullName; }
    }

    public string Company
    {
      get
      {
        // Takes the company from the first AssemblyCompanyAttribute of this assembly, or empty if
        // there is none.
        var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), true);
        return attributes.Length > 0 ? ((AssemblyCompanyAttribute) attributes[0]).Company : string.Empty;
      }
    }

    public string MSIFile
    {
      get { return cMsiFileName; }
    }

    public string InstallerDir
    {
      get { return AppDomain.CurrentDomain.BaseDirectory; }
    }

    public string SetupDir
    {
      get
      {
        // Check if the MSI options contain a custom installation directory
        string dir;
        // SETUPDIR is used only if that folder exists; otherwise the folder of the running
        // application is used.
        if (!CommandLineParser.MSIOptions.TryGetValue("SETUPDIR", out dir) || !LongPathDirectory.Exists(dir))
          dir = InstallerDir;

        // The trailing backslash lets callers append file names directly, for example C:\Pkg
        // becomes C:\Pkg\.
        if (!dir.EndsWith(@"\"))
          dir += @"\";

        return dir;
      }
    }

    public string SetupFile
    {
      get
      {
        var result = _3S.CoDeSys.Utilities.LongPathDirectory.GetFiles(SetupDir, "*.exe", SearchOption.TopDirectoryOnly);
        // Exactly one executable in the setup folder is taken as the setup file; zero or several
        // give SetupDir plus Setup.exe.
        return result.Length == 1 ? result[0] : _3S.CoDeSys.Utilities.LongPath.Combine(SetupDir, "Setup.exe");
      }
    }

    #endregion

    /// <summary>
    /// Looks beside this assembly first, then in the current directory; null when neither holds the
    /// file.
    /// </summary>
    private static string UninstallIniPath
    {
      get
      {
        var path = UninstallIniFromExecutingAssembly;
        if (!string.IsNullOrEmpty(path) && _3S.CoDeSys.Utilities.LongPathFile.Exists(path))
        {
          return path;
        }
        path = UninstallIniFromCurrentDirectory;
        if (!string.IsNullOrEmpty(path) && _3S.CoDeSys.Utilities.LongPathFile.Exists(path))
        {
          return path;
        }
        return null;
      }
    }

    private static string UninstallIniFromExecutingAssembly
    {
      get
      {
        // CodeBase is a file URI; its escaped path is decoded, for example %20 back to a space,
        // before the folder name is taken.
        var uriBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
        var localPath = Uri.UnescapeDataString(uriBuilder.Path);
        var dirName = _3S.CoDeSys.Utilities.LongPath.GetDirectoryName(localPath);
        if (dirName != null)
        {
          var files = _3S.CoDeSys.Utilities.LongPathDirectory.GetFiles(dirName, cUninstallIniFile, SearchOption.TopDirectoryOnly);
          if (files.Length == 1)
          {
            return files[0];
          }
        }
        return null;
      }
    }

    private static string UninstallIniFromCurrentDirectory
    {
      get
      {
        var currentDirectory = Directory.GetCurrentDirectory();
        var files = _3S.CoDeSys.Utilities.LongPathDirectory.GetFiles(currentDirectory, cUninstallIniFile, SearchOption.TopDirectoryOnly);
        if (files.Length != 1)
        {
          return null;
        }
        return files[0];
      }
    }

    /// <summary>
    /// Reinstall and Upgrade are removed from the modes the MSI connection offers, so the welcome
    /// page never shows them.
    /// </summary>
    private InstallationModeCollection GetInstallModes(MsiInstallationModes modes)
    {
      var collection = SharpSetup.Base.SetupHelper.GetStandardInstallationModes(modes);
      if (collection.Contains(InstallationMode.Reinstall))
        collection.Remove(InstallationMode.Reinstall);
      
      if (collection.Contains(InstallationMode.Upgrade))
        collection.Remove(InstallationMode.Upgrade);

      return collection;
    }

    /// <summary>
    /// Initialization adds the first page, ConnectionOpened adds the welcome page with the filtered
    /// modes, and ModeSelected adds the pages for the chosen mode.
    /// </summary>
    public void LifecycleAction(string type, object argument, Wizard wizard)
    {
      switch (type)
      {
        case "Initialization":
          wizard.AddStep(new InitializePage());
          break;

        case "ConnectionOpened":
          var modes = GetInstallModes(SharpSetup.Base.MsiConnection.Instance.Mode);
          wizard.AddStep(new WelcomePage(modes));
          break;

        case "ModeSelected":
          // An argument that is not an InstallationMode adds no pages.
          if (!(argument is InstallationMode installMode))
            return;

          switch (installMode)
          {
            case InstallationMode.Install:
              wizard.AddStep(new EulaPage(false));
              wizard.AddStep(new DestinationAndApplicationFoldersPage());
              wizard.AddStep(new ReadyPage(installMode));
              wizard.AddStep(new InstallationPage(installMode));
              wizard.AddStep(new FinishPage(installMode));
              break;

            // Uninstall skips the license and folder pages.
            case InstallationMode.Uninstall:
              wizard.AddStep(new ReadyPage(installMode));
              wizard.AddStep(new InstallationPage(installMode));
              wizard.AddStep(new FinishPage(installMode));
              break;

            case InstallationMode.Upgrade:
              wizard.AddStep(new EulaPage(false));
              wizard.AddStep(new DestinationAndApplicationFoldersPage());
              wizard.AddStep(new ReadyPage(installMode));
              wizard.AddStep(new InstallationPage(installMode));
              wizard.AddStep(new FinishPage(installMode));
              break;
      }
      break;
    }
  }

    #region Instance properties and functions

    //-----------------------------------------------------------------------------

    private static void ThrowException(string message)
    {
      Logger.Out("Throw exception: {0}", message);
      throw new System.Exception(message);
    }

    private static void QueueException(string message)
    {
      // Only the first error is kept; later ones are dropped, so the message thrown names the
      // earliest failure.
      if (string.IsNullOrEmpty(sQueuedException)) sQueuedException = message;
    }

    private static string ReadCommandLineStringOptionValue(string name, string defaultValue)
    {
      string result;
      // Returns the default when the option was not given on the command line.
      if (CommandLineParser.MSIOptions.TryGetValue(name, out result)) return result;
      return defaultValue;
    }

    /// <summary>
    /// Creates the temporary log only when a final log file was requested.
    /// </summary>
    private void InitLogger()
    {
      if (sLogFile.Length <= 0)
        return;

      //  Create temporary log file in windows temp directory
      sTmpLogFile = Path.GetTempFileName();
      //  overwrite existing temporary log files
      Logger.Init(sTmpLogFile, false);
      Logger.Out("Generated temporary msi log file name={0}", sTmpLogFile);
    }

    private static void SetMsiOption(string key, string value)
    {
      string oldValue;
      // An existing value is removed first so Add does not meet a key that is already present.
      if (CommandLineParser.MSIOptions.TryGetValue(key, out oldValue))
        CommandLineParser.MSIOptions.Remove(key);

      CommandLineParser.MSIOptions.Add(key, value);
    }

    /// <summary>
    /// Resolves a relative path that has a folder part against SetupDir and returns true only when
    /// the path was changed. A bare file name such as config.ini has no folder part and stays
    /// unchanged; sub\config.ini becomes SetupDir plus sub\config.ini. Rooted paths and any path
    /// that throws are left as they are and give false.
    /// </summary>
    private bool GetPathRooted(ref string path)
    {
      try
      {
        //  only relative paths with a directory part are made absolute
        if (!LongPath.IsPathRooted(path))
        {
          if (!string.IsNullOrWhiteSpace(_3S.CoDeSys.Utilities.LongPath.GetDirectoryName(path)))
          {
            //  convert relative path to absolute path with setup directory as root
            path = LongPath.Combine(SetupDir, path);
            return true;
          }
        }
      }
      catch { }

      return false;
    }

    /// <summary>
    /// Checks the collected unit data and, on success, stores it in Installer properties and MSI
    /// options. Each failed check queues an error and returns, leaving the later settings unset.
    /// </summary>
    private void DetermineParameterAtInstall()
    {
      var msiFileExists = LongPathFile.Exists(cMsiFileName);
      // The MSI file is opened by its bare name, so it is looked up relative to the current
      // directory; whether it exists is only reported in the message.
      var msiServiceName = MsiReader.GetPropertyValue(cMsiFileName, "SOFTWARESERVICENAME");
      if (msiServiceName.Length <= 0)
      {
        QueueException(string.Format("Software Service Name can not be detected (msi file found {0})!", msiFileExists));
        return;
      }
      Installer.SoftwareServiceName = msiServiceName;

      // Empty here when reading took the Uninstall.ini branch or stopped at a missing
      // configuration file.
      if (string.IsNullOrEmpty(mSWUInformation.SWUCfgFile))
      {
        QueueException("Read configuration file failed");
        return;
      }
      if (string.IsNullOrEmpty(mSWUInformation.SWUInstallDir))
      {
        QueueException("Software unit source path not valid");
        return;
      }

      Logger.Out("Software unit setup version=" + Version);
      Logger.Out("Install settings:");
      Logger.Out("  config file path={0}", mSWUInformation.SWUCfgFile);
      Logger.Out("  software unit source path={0}", mSWUInformation.SWUInstallDir);
      Logger.Out("  system software name={0}", mSWUInformation.SWUSystemSoftware);
      Logger.Out("  system software base name={0}", mSWUInformation.SWUSystemSoftwareBase);

      //
      //  validate platform
      //
      if (!Installer.PlatformIsKnown(mSWUInformation.SWUPlatform))
      {
        QueueException("Platform '" + mSWUInformation.SWUPlatform + " is not supported!");
        return;
      }

      //
      //  validate systemsoftware
      //
      if (!string.IsNullOrEmpty(mSWUInformation.SWUSystemSoftwareBase)
        && !Installer.GetAvailableSystemVersions().Contains(mSWUInformation.SWUSystemSoftwareBase))
      {
        QueueException("Systemsoftware '" + mSWUInformation.SWUSystemSoftwareBase +
                       "' is not installed, install " + mSWUInformation.SWUSystemSoftwareBase +
                       " before installing this software unit!");
        return;
      }

      //  determine parameter
      var installPath = Installer.GetSwUnitInstallPath(mSWUInformation.SWUName, mSWUInformation.SWUVersion, mSWUInformation.SWUPlatform);
      Logger.Out("  software unit identifier={0}", mSWUInformation.SWUName);
      Logger.Out("  software unit version={0}", mSWUInformation.SWUVersion);
      Logger.Out("  software unit platform={0}", mSWUInformation.SWUPlatform);
      Logger.Out("  software unit install path={0}", installPath);
      Logger.Out("  setup directory={0}", SetupDir);

      var lstFilesToFilter = new List<string>();
      // SW-Unit is on package root level: do not copy unneccessary files (e.g. Setup.exe) to sw-unit main folder
      if (mSWUInformation.SWUInstallDir == SetupDir)
      {
        Logger.Out("Files to filter:");
        // The running executable is filtered by its file name only.
        var setupfile = _3S.CoDeSys.Utilities.LongPath.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location);
        lstFilesToFilter.Add(setupfile);
        Logger.Out("  {0}", setupfile);
        if (mSWUInformation.SWUCfgFile.Length > 0)
        {
          // use configuration file name without complete path information
          var cfgSetup = mSWUInformation.SWUCfgFile.Split(Path.DirectorySeparatorChar).Last();
          lstFilesToFilter.Add(cfgSetup);
          Logger.Out("  {0}", cfgSetup);
        }
        foreach (var f in sSetupFiles)
        {
          lstFilesToFilter.Add(f);
          Logger.Out("  {0}", f);
        }

      }
      // The list is empty unless the unit lies on the package root.
      if (lstFilesToFilter.Count > 0)
      {
        Installer.SetSwUnitMainDirFileFilterList(lstFilesToFilter);
        // The names are joined with semicolons, for example Setup.exe;config.ini.
        var filterFileList = string.Empty;
        foreach (var f in lstFilesToFilter)
        {
          if (filterFileList.Length > 0)
          {
            filterFileList += ";";
          }
          filterFileList += f;
        }
        SetMsiOption("SWUNITCOPYFILTERFILES", filterFileList);
      }

      // The static Installer settings and the MSI options below carry the same data to the install
      // step.
      Installer.SoftwareUnitName = mSWUInformation.ProductName;   // Swu Product name e.g. KeTop W02 eS3
      Installer.InstallSourcePath = mSWUInformation.SWUInstallDir;

      Installer.SoftwareUnitIdentifier = mSWUInformation.SWUName;
      Installer.SoftwareUnitVersion = mSWUInformation.SWUVersion;

      Installer.SystemVersion = mSWUInformation.SWUSystemSoftware;
      Installer.SystemVersionBase = mSWUInformation.SWUSystemSoftwareBase;

      SetMsiOption("SWUNITNAME", mSWUInformation.ProductName);
      SetMsiOption("SWUNITVERSION", mSWUInformation.SWUVersion);
      SetMsiOption("SWUNITPLATFORM", mSWUInformation.SWUPlatform);
      SetMsiOption("SWUNITSOURCEPATH", mSWUInformation.SWUInstallDir);

      SetMsiOption("SYSTEMSOFTWARE", mSWUInformation.SWUSystemSoftware);
      SetMsiOption("SYSTEMSOFTWAREBASE", mSWUInformation.SWUSystemSoftwareBase);
      SetMsiOption("SWUNITINSTALLPATH", installPath);
    }

    /// <summary>
    /// Blocks uninstall when a registered software unit names this unit's system software as its
    /// base, compared ignoring case. The first match queues an error and returns without setting
    /// the MSI options.
    /// </summary>
    private void DetermineParameterAtUninstall()
    {
      const string cSwUnitRegPath = @"Software\Talteto Automation\KEMRO\SoftwareUnits";
      foreach (var keyName in SoftwareUnitSetupCommonActions.RegUtils.RegistryUtils.GetSubKeyNames(cSwUnitRegPath))
      {
        var value = SoftwareUnitSetupCommonActions.RegUtils.RegistryUtils.GetRegistryString(cSwUnitRegPath + "\\" + keyName, cIniSysSwBase);

        if (!string.IsNullOrEmpty(value) && string.Equals(mSWUInformation.SWUSystemSoftware, value, System.StringComparison.InvariantCultureIgnoreCase))
        {
          QueueException(keyName + " is based on " + value + ", uninstall software units of " + keyName + " before " + mSWUInformation.SWUName);
          return;
        }
      }

      SetMsiOption("SWUNITNAME", mSWUInformation.ProductName);
      SetMsiOption("SWUNITVERSION", mSWUInformation.SWUVersion);
      SetMsiOption("SWUNITPLATFORM", mSWUInformation.SWUPlatform);
      SetMsiOption("SYSTEMSOFTWARE", mSWUInformation.SWUSystemSoftware);
      SetMsiOption("SYSTEMSOFTWAREBASE", mSWUInformation.SWUSystemSoftwareBase);
    }

    private void PatchMsi()
    {
      // InstallSourcePath is assigned in DetermineParameterAtInstall; the size is passed to the
      // MSI in bytes.
      var swUnitSize = Installer.GetSwUnitSize(Installer.InstallSourcePath);
      Logger.Out("Patch msi file with fullName={0} and productCode={1}", mSWUInformation.FullName, mSWUInformation.ProductCode);
      MsiManipulator.Patch(
                  cMsiFileName,
                  swUnitSize, // in Byte
                  ProductFullName,
                  Company,
                  mSWUInformation.PackageCode,
                  mSWUInformation.ProductCode,
                  mSWUInformation.UpgradeCode,
                  mSWUInformation.SWUName,
                  mSWUInformation.SWUVersion,
                  mSWUInformation.SWUPlatform,
                  mSWUInformation.FullVersion);
    }

    /// <summary>
    /// Copies the temporary log into the final log, deletes the temporary file, and clears its path
    /// so a second call does nothing.
    /// </summary>
    private void AppendTmpLogToLog()
    {
      if (sTmpLogFile.Length > 0)
      {
        Logger.Out("Append temporary msi log file {0} to {1}", sTmpLogFile, sLogFile);
        Logger.AppendLogFile(sTmpLogFile, sLogFile);
        try
        {
          // A failed delete is ignored; the log content has already been appended.
          LongPathFile.Delete(sTmpLogFile, false, false);
        }
        catch { }
        //  No need anymore to strout to temporary log file
        sTmpLogFile = string.Empty;
      }
    }

    #endregion
  }
}
