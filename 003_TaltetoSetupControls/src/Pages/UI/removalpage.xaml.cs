using _Talteto.Setup.Core.Management;
using _Talteto.Setup.Controls;
using _Talteto.Setup.Core.Utils;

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
