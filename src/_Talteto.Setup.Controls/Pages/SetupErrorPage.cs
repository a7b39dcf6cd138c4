/*
 * Error page of type Error that holds an ErrorMessage and shows its full details in a dialog when
 * the layout's hyperlink is clicked.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;

using SharpSetup.Base;

using _Talteto.Setup.Core;
using _Talteto.Setup.Controls.Dialog;

namespace _Talteto.Setup.Controls.Pages
{
    public class SetupErrorPage : WizardPage, IComponentConnector
    {
        ErrorMessage mError;

        private bool _contentLoaded;

        public SetupErrorPage(ErrorMessage error)
        {
            mError = error;
            InitializeComponent();
            WizardPageType = PageType.Error;
            // Constructing the page closes every MSI connection, so steps after it cannot rely on
            // an open session.
            MsiConnection.Instance.CloseAll();
        }

        public void InitializeComponent()
        {
            if (_contentLoaded == true)
            {
                return;
            }

            _contentLoaded = true;

            System.Uri resourceLocator = new System.Uri("/Setup.Controls;component/pages/ui/setuperrorpage.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocator);
        }

        void IComponentConnector.Connect(int connectionId, object target)
        {
            // Id 1 is the details hyperlink. It returns early, so only other ids mark the content
            // as loaded.
            if (connectionId == 1)
            {
                ((Hyperlink)target).Click += new RoutedEventHandler(ErrorDetails_Click);
                return;
            }

            _contentLoaded = true;
        }

        public void ErrorDetails_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var errorDialog = new ErrorDetailsDialog(mError);
            errorDialog.ShowDialog();
        }
    }
}
