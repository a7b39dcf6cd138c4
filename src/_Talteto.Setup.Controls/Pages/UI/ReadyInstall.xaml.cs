using System.Windows;

namespace _Talteto.Setup.Controls.Pages.UI
{
    /// <summary>
    /// Interaction logic for ReadyInstallPage.xaml
    /// </summary>
    public partial class ReadyInstall : WizardPage
    {
        /// <summary>
        /// Only the implicit WizardPage base constructor runs here; it sets no page state.
        /// </summary>
        public ReadyInstall()
        {
        }
    }
}
