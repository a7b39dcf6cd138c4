using System.Windows.Controls;

namespace _Talteto.Setup.Controls.Pages.UI
{
    /// <summary>
    /// Interaction logic for EulaPage.xaml
    /// </summary>
    public partial class Eula : WizardPage
    {
        /// <summary>
        /// Only the implicit WizardPage base constructor runs here; it sets no page state.
        /// </summary>
        public Eula()
        {
        }
    }
}
