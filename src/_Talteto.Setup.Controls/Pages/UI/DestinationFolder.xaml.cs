/*
 * Code-behind for the destination folder wizard page; its constructor adds nothing to WizardPage
 * construction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace _Talteto.Setup.Controls.Pages.UI
{
    /// <summary>
    /// Interaction logic for DestinationFolderPage.xaml
    /// </summary>
    public partial class DestinationFolder : WizardPage
    {
        public DestinationFolder()
        {
        }
    }
}
