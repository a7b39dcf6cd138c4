using System.Windows;
using System.Windows.Controls;

namespace _Talteto.Setup.Controls.Pages.UI
{
    /// <summary>
    /// Interaction logic for SetupErrorPage.xaml
    /// </summary>
    public partial class SetupError : WizardPage
    {
        /// <summary>
        /// Only the implicit WizardPage base constructor runs here; it sets no page state.
        /// </summary>
        public SetupError()
        {
        }
    }
}
