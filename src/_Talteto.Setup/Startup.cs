/*
 * Entry point of a setup executable. Main parses the command line, loads a product description
 * from a "*Product.dll" beside the executable, and can write a product-info file and exit. It then
 * checks the MSI's target platform, records whether the user is an administrator, and starts
 * SetupHelper with two handlers attached: Install shows the wizard UI, and SilentInstall drives
 * the MSI directly. Static fields carry the product object, the admin flag and error codes from
 * the handlers back to Main, which turns them into the process exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Windows;
using _Talteto.Setup.Controls.Window;
using _Talteto.Setup.Core;
using Microsoft.Deployment.WindowsInstaller;
using SharpSetup.Base;
using Database = Microsoft.Deployment.WindowsInstaller.Database;

namespace _Talteto.Setup
{
    internal class Startup
    {
        /// <summary>
        /// Set only by LoadProductInformation; Main returns early when it is null, so the handlers
        /// and PrintProductInformation can rely on it being set.
        /// </summary>
        private static IProductInformation mProductInformation;

        /// <summary>
        /// Computed once in Main before SetupHelper starts; both handlers refuse to install without
        /// it.
        /// </summary>
        private static bool mIsAdmin;

        /// <summary>
        /// Set by the catch in Main and by SilentInstall; anything other than SetupError.Success
        /// takes priority over every other exit code.
        /// </summary>
        private static SetupError mSetupError;

        /// <summary>
        /// Nonzero value returned by CheckSilentRequirements; Main returns it as the exit code
        /// unchanged, outside the SetupError values.
        /// </summary>
        private static int mSilentError;

        /// <summary>
        /// WPF windows and MessageBox need a single-threaded apartment on the main thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                // Constructed only for its effect of filling the static
                // CommandLineParser.SetupOptions and SharpSetupArguments, which everything below
                // reads; it must run first.
                new CommandLineParser(args);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                return (int)SetupError.ErrorReadingCommandLine;
            }

            LoadProductInformation();

            if (mProductInformation == null)
            {
                Trace.WriteLine("No product description assembly found");
                // The message box is skipped in silent mode so an unattended run does not block on
                // a dialog.
                if (!Helper.IsSilentInstallation())
                { 
                     MessageBox.Show("No product description found");
                }
                return (int)SetupError.NoProductAssemblyFound;
            }

            //print ProductInfoFile and exit
            if (CommandLineParser.SetupOptions.ContainsKey("PRODUCTINFOFILE"))
            {
                // Writing the product-info file ends the run before the platform check and before
                // any installation starts.
                return (int) PrintProductInformation(
                    CommandLineParser.SetupOptions["PRODUCTINFOFILE"]);
            }

            //check if the msi platform is compatible with system
            if(!string.IsNullOrWhiteSpace(mProductInformation.MSIFile) && File.Exists(mProductInformation.MSIFile))
            {
                var platform = Helper.GetTargetPlatform(mProductInformation.MSIFile);
                // Only x64 packages can pass, and only on a 64-bit OS; x86 and unknown
                // always fail here. Values outside these three cases fall through unchecked, and a
                // missing MSI file skips the check altogether.
                switch (platform)
                {
                    case Helper.Platform.x64:
                        if (!Environment.Is64BitOperatingSystem)
                        {
                            Trace.WriteLine("Wrong target platform (system: "
                                            + (Environment.Is64BitOperatingSystem ? "x64" : "x86")
                                            + " Target: " + platform + ")");
                            if (!Helper.IsSilentInstallation())
                            {
                                MessageBox.Show("This setup is not valid for your system\n"
                                                + "System: " + (Environment.Is64BitOperatingSystem ? "x64" : "x86")
                                                + " Setup: " + platform);
                            }

                            return (int) SetupError.WrongTargetPlatform;
                        }

                        break;

                    case Helper.Platform.unknown:
                    case Helper.Platform.x86:
                        Trace.WriteLine("Wrong target platform (system: "
                                        + (Environment.Is64BitOperatingSystem ? "x64" : "x86")
                                        + " Target: " + platform + ")");
                        if (!Helper.IsSilentInstallation())
                        {
                            MessageBox.Show("This setup is not valid for your system\n"
                                            + "System: " + (Environment.Is64BitOperatingSystem ? "x64" : "x86")
                                            + " Setup: " + platform);
                        }

                        return (int) SetupError.WrongTargetPlatform;
                }
            }
            //check user account and set flag
            mIsAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);


            try
            {
                // Both handlers are attached after Initialize and before StartInstallation, so
                // whichever event that raises finds a subscriber.
                SetupHelper.Initialize(CommandLineParser.SharpSetupArguments.ToArray());
                SetupHelper.Install += SetupHelper_Install;
                SetupHelper.SilentInstall += SetupHelper_SilentInstall;
                SetupHelper.StartInstallation();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                // Exceptions escaping a handler end up here, e.g. the SecurityException thrown by
                // SetupHelper_Install for non-admins becomes InstallationError.
                mSetupError = SetupError.InstallationError;
            }
            finally
            {
                //try to close msi again
                if (MsiConnection.Instance.Mode != MsiInstallationModes.None)
                {
                    // Handles are released only when the connection reports an open mode.
                    MsiConnection.Instance.CloseAll();
                }
            }

            // Exit-code priority: with mSetupError set to SilentInstallationError and mSilentError
            // at 5, the SetupError value wins; a required restart is reported only when neither is
            // set.
            if (mSetupError != SetupError.Success)
            {
                return (int)mSetupError;
            }

            if (mSilentError != 0)
            {
                return mSilentError;
            }

            if (Helper.IsRestartRequiered)
            {
                return (int)SetupError.RestartRequiered;
            }

            return (int)SetupError.Success;
        }


        /// <summary>
        /// Exactly one "*Product.dll" beside this executable must exist; with none or several,
        /// mProductInformation stays null and Main reports NoProductAssemblyFound. Load failures are only
        /// traced.
        /// </summary>
        private static void LoadProductInformation()
        {
            //
            //scan the app-folder for _Product.dll files
            // -> if only one found, try to load
            // -> if more found, silently fail
            //
            var thisFileInfo = new FileInfo(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            // The pattern also matches names such as "_Product.dll" or "AppProduct.dll"; only the
            // top folder is searched.
            var prodFileInfos = thisFileInfo.Directory.GetFiles("*Product.dll", SearchOption.TopDirectoryOnly);
            if (prodFileInfos.Length != 1)
            {
                return;
            }

            //load product information
            try
            {
                // Loads by the display name taken from the file name, so the runtime's normal
                // binding locates the assembly rather than the exact path found above.
                var assembly = Assembly.Load(Path.GetFileNameWithoutExtension(prodFileInfos[0].Name));
                if (assembly != null)
                {
                    // Uses a fixed type name; a missing type, or one not implementing
                    // IProductInformation, leaves mProductInformation null.
                    var type = assembly.GetType("_Talteto.Setup.ProductInformation.ProductInformation");
                    if (type != null)
                    {
                        mProductInformation = Activator.CreateInstance(type) as IProductInformation;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }


        /// <summary>
        /// Writes an INI-style "[ProductInfo]" section. Built-in keys are written only when the
        /// custom dictionary lacks them, and the custom pairs follow. If CustomProductInfo contains
        /// ProductVersion=2.0, the built-in ProductVersion line is skipped and "ProductVersion=2.0"
        /// appears after the built-in lines.
        /// </summary>
        private static SetupError PrintProductInformation(string file)
        {
            if (string.IsNullOrEmpty(file))
            {
                return SetupError.ErrorWritingProductInfo;
            }

            //
            //get custom product info values
            //
            var productInfo = (mProductInformation as IProductInformation2)?.CustomProductInfo;
            var customProductInfo = new System.Collections.Generic.Dictionary<string, string>();
            if (productInfo == null || !productInfo.ContainsKey("ProductName"))
            {
                customProductInfo.Add("ProductName", mProductInformation.ProductName);
            }

            if (productInfo == null || !productInfo.ContainsKey("ProductVersion"))
            {
                customProductInfo.Add("ProductVersion", mProductInformation.Version);
            }

            if (productInfo == null || !productInfo.ContainsKey("ProductCode"))
            {
                // ProductCode is read from the MSI's Property table and is written only when the
                // MSI file exists; otherwise the key is omitted.
                if (File.Exists(mProductInformation.MSIFile))
                {
                    using (var msidb = new Database(mProductInformation.MSIFile, DatabaseOpenMode.ReadOnly))
                    {
                        var str = msidb.ExecutePropertyQuery("ProductCode");
                        customProductInfo.Add("ProductCode", str.ToUpper() ?? "");
                    }
                }
            }

            if (productInfo == null || !productInfo.ContainsKey("Platform"))
            {
                var platform = Helper.GetTargetPlatform(mProductInformation.MSIFile);
                customProductInfo.Add("Platform", platform.ToString());
            }

            if (productInfo == null || !productInfo.ContainsKey("_PRODUCT_NAME"))
            {
                customProductInfo.Add("_PRODUCT_NAME", mProductInformation.ProductFullName);
            }

            if (productInfo == null || !productInfo.ContainsKey("_SETUP_VERSION"))
            {
                // Takes the same Version value as ProductVersion.
                customProductInfo.Add("_SETUP_VERSION", mProductInformation.Version);
            }

            //
            //write to file
            //
            try
            {
                // FileMode.Create truncates an existing file. Any open or write failure is
                // reported as ErrorWritingProductInfo.
                using (var fs = File.Open(file, FileMode.Create, FileAccess.Write))
                {
                    using (var sw = new StreamWriter(fs))
                    {
                        //header
                        sw.WriteLine("[ProductInfo]");

                        //custom values
                        foreach (var keyValuePair in customProductInfo)
                        {
                            sw.WriteLine(keyValuePair.Key + "=" + keyValuePair.Value);
                        }
                        //custom values
                        if (productInfo != null)
                        {
                            foreach (var keyValuePair in productInfo)
                            {
                                sw.WriteLine(keyValuePair.Key + "=" + keyValuePair.Value);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return SetupError.ErrorWritingProductInfo;
            }

            return SetupError.Success;
        }


        /// <summary>
        /// Silent path, in order: admin check, PrepareSetup, open the MSI, set properties, choose
        /// install or uninstall, silent requirement check, pre-installation hook, MSI action,
        /// post-installation hook. Errors are recorded in mSetupError or mSilentError rather than
        /// thrown, and the finally block always closes the MSI.
        /// </summary>
        private static void SetupHelper_SilentInstall(object sender, EventArgs e)
        {
            try
            {
                if (!mIsAdmin)
                {
                    // Thrown inside the try, so it becomes SilentInstallationError rather than
                    // escaping to Main.
                    throw new SecurityException("No privileges, you have to be admin!");
                }
                //
                //prepare installation (set MSI properties)
                //
                KSetupHelper.EnableLogging(MsiConnection.Instance);

                if (mProductInformation is IProductInformation2 productInfo2)
                {
                    // Runs before the MSI is opened.
                    productInfo2.PrepareSetup();
                }

                //
                //open msi
                //
                //if msi is next to setup -> use this
                //else use the product guid given on the command line
                //last chance: use the product guid taken from the setup path
                InstallationMode installationMode;
                KSetupHelper.LaunchCondition launchCondition;

                if (File.Exists(mProductInformation.MSIFile))
                {
                    //check launch conditions (downgrade support)
                    launchCondition = KSetupHelper.CheckLaunchConditions(mProductInformation.MSIFile);
                    // A launch condition containing "downgrade" in any case aborts before the MSI
                    // is opened. It sets InstallationError, not SilentInstallationError, and the
                    // finally block still runs.
                    if (!string.IsNullOrEmpty(launchCondition.Condition)
                        && launchCondition.Condition.ToLower().Contains("downgrade"))
                    {
                        Trace.WriteLine(launchCondition.Description);//no rollback
                        mSetupError = SetupError.InstallationError;
                        return;
                    }
                    MsiConnection.Instance.Open(mProductInformation.MSIFile, false);
                }
                else if (CommandLineParser.SetupOptions.ContainsKey("PRODUCTGUID"))
                {
                    //try to use the product value
                    var productCode = CommandLineParser.SetupOptions["PRODUCTGUID"];
                    if (Guid.TryParse(productCode, out Guid productGuid))
                    {
                        MsiConnection.Instance.Open(productGuid, false);
                    }
                    else
                    {
                        // An unparsable GUID raises an exception and ends as
                        // SilentInstallationError.
                        throw new Exception("The parameter ProductCode: \"" + productCode + "\" is not valid!");
                    }
                }
                else
                {
                    MsiConnection.Instance.Open(SetupHelper.GetProductGuidFromPath(), false);
                }

                //set /P1=* properties
                KSetupHelper.SetMsiProperties(MsiConnection.Instance);


                // If the product is installed and INSTALLATIONMODE is anything but exactly
                // "INSTALL", the mode is Uninstall. An installed product with "INSTALL" stays at
                // None, so no MSI action runs but the hooks still do. A product that is not
                // installed is always installed.
                installationMode = InstallationMode.None;
                //check installed version
                if (MsiConnection.IsProductInstalled(MsiConnection.Instance.ProductCode))
                {
                    if (IsToRemove())
                    {
                        installationMode = InstallationMode.Uninstall;
                    }
                }
                else
                {
                    installationMode = InstallationMode.Install;
                }

                //call silent preinst actions (silent requirements)
                if (mProductInformation is IProductInformation3 productInfo3)
                {
                    // A nonzero result stops before any hook or MSI action, and Main returns it as
                    // the exit code.
                    var retValue = productInfo3.CheckSilentRequirements(installationMode);
                    if (retValue != 0)
                    {
                        mSilentError = retValue;
                        return;
                    }
                }

                //call preinst actions (AppStop)
                if (mProductInformation is IProductInformation2)
                {
                    var productInfo = mProductInformation as IProductInformation2;

                    //save to temporary file
                    var file = Path.GetTempFileName();
                    try
                    {
                        MsiConnection.Instance.SaveToFile(file);
                        MsiConnection.Instance.CloseAll();

                        productInfo?.PreInstallation(installationMode);

                        //
                        //wait for msi release
                        //
                        MsiConnection.Instance.CloseAll();

                        // TimeSpan(0, 0, 0, 30) is 30 seconds; if msiexec is still busy, the
                        // exception aborts the install before the MSI is reopened.
                        if (!ServiceHelper.IsMsiExecFree(new TimeSpan(0, 0, 0, 30)))
                        {
                            throw new Exception("Another installation already in progress!\n Please restart the installation");
                        }
                        //reopen msi
                        MsiConnection.Instance.OpenFromFile(file);
                    }
                    finally
                    {
                        //delete file, also when a step above throws
                        if (File.Exists(file))
                        {
                            File.Delete(file);
                        }
                    }
                }

                //Install/Remove
                switch (installationMode)
                {
                    case InstallationMode.Install:
                        MsiConnection.Instance.Install();
                        break;
                    case InstallationMode.Uninstall:
                        MsiConnection.Instance.Uninstall();
                        break;
                }

                //call postinst actions (AppStart)
                if (mProductInformation is IProductInformation2)
                {
                    var productInfo = mProductInformation as IProductInformation2;

                    //
                    //wait for msi release
                    //
                    MsiConnection.Instance.CloseAll();
                    if (!ServiceHelper.IsMsiExecFree(new TimeSpan(0, 0, 0, 30)))
                    {
                        throw new Exception("Another installation already in progress!\n Please restart the installation");
                    }

                    productInfo?.PostInstallation(installationMode);

                    //close
                    MsiConnection.Instance.CloseAll();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                // Any failure above, including the admin check, an invalid GUID or a busy msiexec,
                // ends here.
                mSetupError = SetupError.SilentInstallationError;
            }
            finally
            {
                //try to close msi again
                MsiConnection.Instance.CloseAll();
            }
        }


        /// <summary>
        /// Defaults to removal; only the exact, case-sensitive value "INSTALL" keeps the product,
        /// so "install" or a missing option both mean remove.
        /// </summary>
        private static bool IsToRemove()
        {
            var remove = true;
            if (CommandLineParser.SetupOptions.ContainsKey("INSTALLATIONMODE"))
            {
                if (string.Compare(CommandLineParser.SetupOptions["INSTALLATIONMODE"], "INSTALL", StringComparison.Ordinal) == 0)
                {
                    remove = false;
                }
            }
            return remove;
        }


        /// <summary>
        /// Interactive path: a non-admin sees a dialog and the exception then reaches the catch in
        /// Main, which returns InstallationError.
        /// </summary>
        private static void SetupHelper_Install(object sender, EventArgs e)
        {
            if (!mIsAdmin)
            {
                MessageBox.Show("No privileges, you have to be admin.", "Install Error",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                throw new SecurityException("No privileges, you have to be admin!");
            }

            var app = new SetupApplication();
            var window = new SetupWindow(mProductInformation);
            app.InitializeComponent();
            // Run blocks until the wizard application shuts down, so StartInstallation returns
            // only after the UI closes.
            app.Run(window);
        }
    }
}
