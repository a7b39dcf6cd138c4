namespace _Talteto.Setup.Controls.Pages.UI
{
    /// <summary>
    /// Interaction logic for WelcomeRemovePage.xaml
    /// </summary>
    public partial class WelcomeRemove : WizardPage
    {
        /// <summary>
        /// Only the implicit WizardPage base constructor runs here; it sets no page state.
        /// </summary>
        public WelcomeRemove()
        {
        }
    }
}
