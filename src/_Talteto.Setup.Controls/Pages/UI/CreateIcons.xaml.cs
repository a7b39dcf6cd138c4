using System.Windows.Controls;
using System.Windows;

namespace _Talteto.Setup.Controls.Pages.UI
{
    /// <summary>
    /// Interaction logic for CreateIconsPage.xaml
    /// </summary>
    public partial class CreateIcons : WizardPage
    {
        /// <summary>
        /// Only the implicit WizardPage base constructor runs here; it sets no page state.
        /// </summary>
        public CreateIcons()
        {
        }
    }
}
