using System.Windows;

namespace _Talteto.Setup.Controls.Pages.UI
{
    /// <summary>
    /// Interaction logic for FinishRemovePage.xaml
    /// </summary>
    public partial class FinishRemove : WizardPage
    {
        /// <summary>
        /// Only the implicit WizardPage base constructor runs here; it sets no page state.
        /// </summary>
        public FinishRemove()
        {
        }
    }
}
