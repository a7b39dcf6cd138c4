/*
 * Confirmation page shown before the action runs. One layout covers install, reinstall and
 * upgrade, and another covers uninstall.
 */
using System;
using System.Windows;
using System.Windows.Markup;

using SharpSetup.Base;

using _Talteto.Setup.Core;
using _Talteto.Setup.Controls.Dialog;

namespace _Talteto.Setup.Controls.Pages
{
    public class ReadyPage : WizardPage, IComponentConnector
    {
        private InstallationMode mMode;

        private bool _contentLoaded;

        public ReadyPage(InstallationMode mode)
        {
            // The mode is stored before InitializeComponent, which reads it to pick the layout.
            mMode = mode;

            InitializeComponent();
        }

        /// <summary>
        /// A mode outside the four listed loads no layout at all.
        /// </summary>
        public void InitializeComponent()
        {
            if (_contentLoaded == true)
            {
                return;
            }

            _contentLoaded = true;

            Uri resourceLocator = null;
            switch (mMode)
            {
                case InstallationMode.Install:
                case InstallationMode.Reinstall:
                case InstallationMode.Upgrade:
                    resourceLocator = new Uri("/Setup.Controls;component/pages/ui/ReadyInstallPage.xaml", System.UriKind.Relative);
                    break;
                case InstallationMode.Uninstall:
                    resourceLocator = new Uri("/Setup.Controls;component/pages/ui/ReadyRemovePage.xaml", System.UriKind.Relative);
                    break;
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
    }
}
