/*
 * Welcome page built from the collection of supported modes. Its layout follows those modes, and
 * on entry it can trigger the mode choice by itself.
 */
using System;
using System.Windows.Markup;
using System.Windows.Threading;

using SharpSetup.Base;

using _Talteto.Setup.Core;
using _Talteto.Setup.Controls.Dialog;

namespace _Talteto.Setup.Controls.Pages
{
    public class WelcomePage : WizardPage, IComponentConnector
    {

        private InstallationModeCollection mInstallModes;

        private bool _contentLoaded;

        public WelcomePage(InstallationModeCollection installModeCollection)
        {
            mInstallModes = installModeCollection;
            InitializeComponent();
            Entered += WizardPage_Entered;
        }

        /// <summary>
        /// Install takes precedence over Uninstall when choosing the layout. A collection holding
        /// neither loads no layout.
        /// </summary>
        public void InitializeComponent()
        {
            if (_contentLoaded == true)
            {
                return;
            }

            _contentLoaded = true;

            Uri resourceLocator = null;
            if (mInstallModes.Contains(InstallationMode.Install) == true)
            {
                resourceLocator = new Uri("/Setup.Controls;component/pages/ui/WelcomeInstallPage.xaml", System.UriKind.Relative);
            }
            else if (mInstallModes.Contains(InstallationMode.Uninstall) == true)
            {
                resourceLocator = new Uri("/Setup.Controls;component/pages/ui/WelcomeRemovePage.xaml", System.UriKind.Relative);
            }
            if (resourceLocator != null)
            {
                System.Windows.Application.LoadComponent(this, resourceLocator);
            }
        }

        void IComponentConnector.Connect(int connectionId, object target)
        {
            _contentLoaded = true;
        }

        private void WizardPage_Entered(object sender, _Talteto.Setup.Core.WizardChangeStepEventArgs e)
        {
            // jump straight to next page if only one mode is supported
            if (mInstallModes.Count == 1)
            {
                // With exactly one mode, the ModeSelected lifecycle action is raised with that
                // mode, so the choice is made without user input. With two or more modes nothing
                // happens here.
                Wizard.LifecycleAction("ModeSelected", mInstallModes[0]);
            }
        }
    }
}
