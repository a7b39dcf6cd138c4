/*
 * Runs the install or removal as a wizard page. On load it starts progress listening and runs
 * DoInstallation through the dispatcher at background priority, then advances and stops listening
 * whatever the outcome. DoInstallation lets optional product hooks run before and after the MSI
 * action. Around the pre-installation hook it saves the MSI state to a temp file, closes the
 * connection and reopens from that file. Failures become an ErrorMessage queued as an error page,
 * so SyncNext lands there instead of on the planned next page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;

using SharpSetup.Base;

using _Talteto.Setup.Core;
using _Talteto.Setup.Controls.Dialog;

namespace _Talteto.Setup.Controls.Pages
{
    public class InstallationPage : WizardPage, IComponentConnector
    {

        private InstallationMode mInstallMode;

        /// <summary>
        /// Progress control from the layout, connection id 1. It listens while the installer runs
        /// and exposes the last error it saw.
        /// </summary>
        internal InstallerProgress mProgress;

        private bool _contentLoaded;

        public InstallationPage(InstallationMode mode)
        {
            mInstallMode = mode;

            InitializeComponent();
            WizardPageType = mode == InstallationMode.Uninstall ? PageType.Remove : PageType.Install;
            PageLoaded += WizardPage_Loaded;
        }

        public void InitializeComponent()
        {
            if (_contentLoaded == true)
            {
                return;
            }

            _contentLoaded = true;

            Uri resourceLocator = null;

            switch (mInstallMode)
            {
                case InstallationMode.Install:
                case InstallationMode.Reinstall:
                case InstallationMode.Upgrade:
                    resourceLocator = new Uri("/Setup.Controls;component/pages/ui/InstallationPage.xaml", System.UriKind.Relative);
                    break;
                case InstallationMode.Uninstall:
                    resourceLocator = new Uri("/Setup.Controls;component/pages/ui/RemovalPage.xaml", System.UriKind.Relative);
                    break;
            }

            if (resourceLocator == null)
            {
                resourceLocator = new Uri("/Setup.Controls;component/pages/ui/InstallationPage.xaml", System.UriKind.Relative);
            }

            System.Windows.Application.LoadComponent(this, resourceLocator);
        }

        void IComponentConnector.Connect(int connectionId, object target)
        {
            // Id 1 returns early, so only other ids mark the content as loaded.
            if (connectionId == 1)
            {
                this.mProgress = (InstallerProgress)target;
                return;
            }

            _contentLoaded = true;
        }

        internal void WizardPage_Loaded(object sender, WizardChangeStepEventArgs e)
        {
            this.mProgress.StartListening();

            Dispatcher.Invoke(new ArgumentLessInvoke(() =>
            {
                try
                {
                    DoInstallation();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                }

                // SyncNext runs whether the installation succeeded or not. On failure, the error
                // page queued by DoInstallation is the next step.
                SyncNext();

                mProgress.StopListening();

            }), DispatcherPriority.Background, null);
        }

        private void DoInstallation()
        {
            try
            {
                // additional tasks before the installations
                IProductInformation2 productInfo2 = Wizard.ProductInformation as IProductInformation2;
                if (productInfo2 != null)
                {
                    // GetTempFileName already creates the file, and finally deletes it however the
                    // hook ends.
                    string msiSaveFile = Path.GetTempFileName();

                    try
                    {
                        // save the msi state to file to free the installer
                        MsiConnection.Instance.SaveToFile(msiSaveFile);
                        // and close the msi connection
                        MsiConnection.Instance.CloseCurrent();

                        // The pre-installation hook runs with no MSI connection open.
                        productInfo2.PreInstallation(mInstallMode);

                        // open the saved msi state
                        MsiConnection.Instance.OpenFromFile(msiSaveFile);
                    }
                    finally
                    {
                        if (File.Exists(msiSaveFile))
                        {
                            File.Delete(msiSaveFile);
                        }
                    }
                }

                // do the actual installation
                switch (mInstallMode)
                {
                    case InstallationMode.Install:
                    case InstallationMode.Upgrade:
                        MsiConnection.Instance.Install();
                        break;
                    case InstallationMode.Uninstall:
                        MsiConnection.Instance.Uninstall();
                        break;

                    case InstallationMode.Reinstall:
                        // Reinstall is a full uninstall followed by a fresh install on the same
                        // connection.
                        MsiConnection.Instance.Uninstall();
                        MsiConnection.Instance.Install();
                        break;
                    // Any other mode is not handled here and ends on the error page.
                    default:
                        throw new MsiException("Installation mode not supported");
                }

                // The post-installation hook also runs with the connection closed, and the finally
                // block below closes it again.
                if (productInfo2 != null)
                {
                    // close the session before running post installation tasks
                    MsiConnection.Instance.CloseCurrent();

                    productInfo2.PostInstallation(mInstallMode);
                }

            }
            catch (Exception ex)
            {
                ErrorMessage error;

                // For an MsiException with code 1602, the error recorded by the progress control
                // is shown when there is one. Other MSI errors carry their code and log file, and
                // any other exception becomes a Fatal Error.
                if (ex is MsiException msiException && msiException.ErrorCode == 1602 && mProgress.LastError != null)
                {
                    error = mProgress.LastError;
                }
                else if (ex is MsiException mex)
                {
                    string extraInfos = string.Format("ErrorCode: {0}", mex.ErrorCode);

                    error = new ErrorMessage(
                        "Error during installation",
                        ex.Message,
                        extraInfos,
                        MsiConnection.Instance != null ? MsiConnection.Instance.LogFile : null
                        );
                }
                else
                {
                    error = new ErrorMessage("Fatal Error", ex.Message ?? "", "", MsiConnection.Instance != null ? MsiConnection.Instance.LogFile : null);
                }

                // Wizard steps are changed on the dispatcher thread: directly when already on it,
                // through Invoke otherwise.
                if (Dispatcher.CheckAccess())
                {
                    Wizard.ClearPendingSteps();
                    Wizard.AddStep(new SetupErrorPage(error));
                }
                else
                {
                    Dispatcher.Invoke((Action<ErrorMessage>)((message) =>
                    {
                        Wizard.ClearPendingSteps();
                        Wizard.AddStep(new SetupErrorPage(message));
                    }), DispatcherPriority.Normal, error);
                }

            }
            finally
            {
                if (MsiConnection.Instance != null)
                {
                    MsiConnection.Instance.CloseCurrent();
                }
            }

            return;
        }

        /// <summary>
        /// Closing is refused while this page is shown.
        /// </summary>
        public override bool CanClose()
        {
            return false;
        }
    }
}
