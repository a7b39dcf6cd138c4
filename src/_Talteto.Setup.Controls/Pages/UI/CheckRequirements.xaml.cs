using System.Windows;
using System.Windows.Controls;

namespace _Talteto.Setup.Controls.Pages.UI
{
    /// <summary>
    /// Interaction logic for CheckRequirementsPage.xaml
    /// </summary>
    public partial class CheckRequirements : WizardPage
    {
        /// <summary>
        /// Only the implicit WizardPage base constructor runs here; it sets no page state.
        /// </summary>
        public CheckRequirements()
        {
        }
    }
}
