/*
 * Loads its markup by hand from a fixed resource URI and sets IsPageComplete to false. The
 * window's Next button is bound to IsPageComplete, so it stays disabled on this page unless
 * something else sets it.
 */
using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Markup;

namespace _Talteto.Setup.Controls.Pages
{
    /// <summary>
    /// Interaktionslogik für NewerVersionPage.xaml
    /// </summary>
    public class NewerVersionPage : WizardPage, IComponentConnector
    {
        private bool mContentLoaded;

        public NewerVersionPage()
        {
            InitializeComponent();
        }

        [DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (mContentLoaded)
            {
                return;
            }
            mContentLoaded = true;
            Uri resourceLocator = new Uri("/Setup.Controls;component/pages/ui/NewerVersionPage.xaml", UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocator);
            IsPageComplete = false;
        }

        internal Delegate _CreateDelegate(Type delegateType, string handler)
        {
            return Delegate.CreateDelegate(delegateType, this, handler);
        }

        void IComponentConnector.Connect(int connectionId, object target)
        {
            mContentLoaded = true;
        }
    }

}
