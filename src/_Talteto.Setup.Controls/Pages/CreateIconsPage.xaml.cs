/*
 * Lets the user pick which shortcut groups get created. On entering the page, three installer
 * properties are copied into check boxes, and on moving on the check box states are written back.
 */
using _Talteto.Setup.Core;
using System.Windows;

namespace _Talteto.Setup.Controls.Pages
{
    /// <summary>
    /// Interaction logic for CreateIconsPage.xaml
    /// </summary>
    public partial class CreateIconsPage : WizardPage
    {
        public CreateIconsPage() : base()
        {
            InitializeComponent();
        }
        private void WizardPage_Entering(object sender, WizardChangeStepEventArgs e)
        {
            bool result;
            // A value that bool.TryParse rejects hides the check box instead of setting it. The
            // same rule applies to the next two properties.
            if (bool.TryParse(SharpSetup.Base.MsiConnection.Instance.GetProperty("PROGRAMFOLDER_SHORTCUTS"), out result))
            {
                mSMEntries.IsChecked = result;
            }
            else
            {
                mSMEntries.Visibility = Visibility.Collapsed;
            }

            if (bool.TryParse(SharpSetup.Base.MsiConnection.Instance.GetProperty("QUICKLAUNCH_SHORTCUTS"), out result))
            {
                mQLEntries.IsChecked = result;
            }
            else
            {
                mQLEntries.Visibility = Visibility.Collapsed;
            }
            if (bool.TryParse(SharpSetup.Base.MsiConnection.Instance.GetProperty("DESKTOP_SHORTCUTS"), out result))
            {
                mDesktopEntries.IsChecked = result;
            }
            else
            {
                mDesktopEntries.Visibility = Visibility.Collapsed;
            }
        }

        private void WizardPage_MoveNext(object sender, WizardChangeStepEventArgs e)
        {
            // A null IsChecked is written as false. Hidden boxes are written too, with whatever
            // state they hold. Values go out upper-cased, so true becomes "TRUE", which
            // bool.TryParse still accepts on a later entry.
            SharpSetup.Base.MsiConnection.Instance.SetProperty("PROGRAMFOLDER_SHORTCUTS", mSMEntries.IsChecked.GetValueOrDefault(false).ToString().ToUpper());
            SharpSetup.Base.MsiConnection.Instance.SetProperty("QUICKLAUNCH_SHORTCUTS", mQLEntries.IsChecked.GetValueOrDefault(false).ToString().ToUpper());
            SharpSetup.Base.MsiConnection.Instance.SetProperty("DESKTOP_SHORTCUTS", mDesktopEntries.IsChecked.GetValueOrDefault(false).ToString().ToUpper());
        }
    }
}
