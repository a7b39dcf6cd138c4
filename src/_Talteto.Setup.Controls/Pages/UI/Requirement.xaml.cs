using System.Windows;
using System.Windows.Controls;

namespace _Talteto.Setup.Controls.Pages.UI
{
    /// <summary>
    /// Interaction logic for RequirementPage.xaml
    /// </summary>
    public partial class Requirement : WizardPage
    {
        /// <summary>
        /// Only the implicit WizardPage base constructor runs here; it sets no page state.
        /// </summary>
        public Requirement()
        {
        }
    }
}
