using System.Windows;

namespace _Talteto.Setup.Controls.Pages.UI
{
    /// <summary>
    /// Interaction logic for ReadyRemovePage.xaml
    /// </summary>
    public partial class ReadyRemove : WizardPage
    {
        /// <summary>
        /// Only the implicit WizardPage base constructor runs here; it sets no page state.
        /// </summary>
        public ReadyRemove()
        {
        }
    }
}
