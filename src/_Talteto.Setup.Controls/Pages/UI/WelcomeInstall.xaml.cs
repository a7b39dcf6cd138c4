namespace _Talteto.Setup.Controls.Pages.UI
{
    /// <summary>
    /// Interaction logic for WelcomeInstallPage.xaml
    /// </summary>
    public partial class WelcomeInstall : WizardPage
    {
        /// <summary>
        /// Only the implicit WizardPage base constructor runs here; it sets no page state.
        /// </summary>
        public WelcomeInstall()
        {
        }
    }
}
