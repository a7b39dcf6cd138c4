using _Talteto.Setup.Controls;

namespace _Talteto.Setup.Controls.Pages.UI
{
    /// <summary>
    /// Interaction logic for RemovalPage.xaml
    /// </summary>
    public partial class Removal : WizardPage
    {
        /// <summary>
        /// Only the implicit WizardPage base constructor runs here; it sets no page state.
        /// </summary>
        public Removal()
        {
        }
    }
}
