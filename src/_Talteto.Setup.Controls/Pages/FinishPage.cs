/*
 * Final page of type Finished. Its layout depends on the mode: install, reinstall and upgrade
 * share one layout, uninstall has another, and any other mode loads no layout.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Markup;

using SharpSetup.Base;

using _Talteto.Setup.Core;
using _Talteto.Setup.Controls.Dialog;

namespace _Talteto.Setup.Controls.Pages
{
    public class FinishPage : WizardPage, IComponentConnector
    {
        private InstallationMode mMode;

        private bool _contentLoaded;

        public FinishPage(InstallationMode mode)
        {
            mMode = mode;
            InitializeComponent();
            WizardPageType = PageType.Finished;
        }

        [DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (_contentLoaded == true)
            {
                return;
            }

            _contentLoaded = true;

            Uri resourceLocator = null;
            switch(mMode)
            {
                case InstallationMode.Install:
                case InstallationMode.Reinstall:
                case InstallationMode.Upgrade:
                    resourceLocator = new Uri("/Setup.Controls;component/pages/ui/finishinstallpage.xaml", System.UriKind.Relative);
                    break;
                case InstallationMode.Uninstall:
                    resourceLocator = new Uri("/Setup.Controls;component/pages/ui/finishremovepage.xaml", System.UriKind.Relative);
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
