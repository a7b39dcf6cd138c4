using System.Windows.Controls;

namespace _Talteto.Setup.Controls.Pages.UI
{
    /// <summary>
    /// Interaction logic for InitializePage.xaml
    /// </summary>
    public partial class Initialize : WizardPage
    {
        /// <summary>
        /// The explicit base() call is the same call the other pages make implicitly.
        /// </summary>
        public Initialize() : base()
        {
        }
    }
}
