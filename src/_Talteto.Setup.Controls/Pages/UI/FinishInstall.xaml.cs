/*
 * Code-behind for the finish-install wizard page; its constructor adds nothing to WizardPage
 * construction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;


namespace _Talteto.Setup.Controls.Pages.UI
{
    /// <summary>
    /// Interaction logic for FinishInstallPage.xaml
    /// </summary>
    public partial class FinishInstall : WizardPage
    {
        public FinishInstall()
        {
        }
    }
}
