/*
 * Shows a one-time transitional page that prepares the product and opens the MSI connection, then
 * advances on its own. On load, PrepareSetup runs through the dispatcher. It calls the optional
 * preparation hook, then opens the package from the MSI file, a PRODUCTGUID option or the setup
 * path, in that order of preference. Any exception replaces the pending steps with an error page.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;

using SharpSetup.Base;

using _Talteto.Setup.Core;
using _Talteto.Setup.Controls.Dialog;

namespace _Talteto.Setup.Controls.Pages
{
    public class InitializePage : WizardPage, IComponentConnector
    {
        private bool _contentLoaded;

        public InitializePage()
        {
            InitializeComponent();
            WizardPageType = PageType.TransitionaryOnetime;
            PageLoaded += WizardPage_Loaded;
        }

        public void InitializeComponent()
        {
            if (_contentLoaded == true)
            {
                return;
            }

            _contentLoaded = true;

            Uri resourceLocator = new Uri("/Setup.Controls;component/pages/ui/InitializePage.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocator);
        }

        void IComponentConnector.Connect(int connectionId, object target)
        {
            _contentLoaded = true;
        }

        private void WizardPage_Loaded(object sender, WizardChangeStepEventArgs e)
        {
            // Runs PrepareSetup through the dispatcher at Background priority, after any pending
            // work of higher priority.
            Dispatcher.Invoke(new ArgumentLessInvoke(PrepareSetup), DispatcherPriority.Background, null);
            return;
        }

        private void PrepareSetup()
        {
            try
            {
                IProductInformation2 productInfo2 = Wizard.ProductInformation as IProductInformation2;
                if (productInfo2 != null)
                {
                    productInfo2.PrepareSetup();
                }

                SetMsiInstance();
            }
            catch (Exception ex)
            {
                // Pending steps are dropped before the error page is added, so SyncNext goes to it
                // instead of the planned next page.
                Dispatcher.Invoke((Action<ErrorMessage>)((message) =>
                {
                    Wizard.ClearPendingSteps();
                    Wizard.AddStep(new SetupErrorPage(message));
                    SyncNext();
                }), DispatcherPriority.Normal, new ErrorMessage("Fatal Error", ex.Message, "", ""));
            }

            return;
        }

        private void SetMsiInstance()
        {
            KSetupHelper.EnableLogging(MsiConnection.Instance);
            // An existing MSI file is preferred. Its launch conditions are checked first, and a
            // non-empty description aborts setup with that text.
            if (File.Exists(Wizard.ProductInformation.MSIFile))
            {
                KSetupHelper.LaunchCondition launchCheck = KSetupHelper.CheckLaunchConditions(Wizard.ProductInformation.MSIFile);
                if (!string.IsNullOrEmpty(launchCheck.Description))
                {
                    throw new Exception(launchCheck.Description);
                }
                MsiConnection.Instance.Open(Wizard.ProductInformation.MSIFile, false);
            }
            else if (CommandLineParser.SetupOptions.ContainsKey("PRODUCTGUID"))
            {
                Guid productGuid = Guid.Empty;

                string parameterProductCode = CommandLineParser.SetupOptions["PRODUCTGUID"];
                // A value that is not a parseable guid aborts setup with a message naming it.
                if (Guid.TryParse(parameterProductCode, out productGuid))
                {
                    MsiConnection.Instance.Open(productGuid, false);
                }
                else
                {
                    throw new Exception("The parameter ProductCode: \"" + parameterProductCode + "\" is not valid!");
                }
            }
            else
            {
                MsiConnection.Instance.Open(SetupHelper.GetProductGuidFromPath(), false);
            }

            KSetupHelper.SetMsiProperties(MsiConnection.Instance);
            Wizard.InitializeLifecycleAction("ConnectionOpened");
            SyncNext();
            return;
        }
    }
}
