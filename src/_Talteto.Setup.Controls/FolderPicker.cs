using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace _Talteto.Setup.Controls
{
    /// <summary>
    /// A folder path to type in or to browse for.
    /// </summary>
    public class FolderPicker : DockPanel
    {
        private readonly TextBox mTextBox = new TextBox();

        public FolderPicker()
        {
            var browseButton = new Button { Content = "...", Margin = new Thickness(4, 0, 0, 0) };
            browseButton.Click += BrowseButton_Click;
            SetDock(browseButton, Dock.Right);
            Children.Add(browseButton);
            // Added after the docked button so that, as the last child, it fills whatever width
            // the button leaves.
            Children.Add(mTextBox);
        }

        public string Directory
        {
            get => mTextBox.Text;
            set => mTextBox.Text = value;
        }

        /// <summary>
        /// A rooted path without invalid characters; the folder need not exist yet.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(Directory)
                               && Directory.IndexOfAny(Path.GetInvalidPathChars()) < 0
                               && Path.IsPathRooted(Directory);

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts from the typed path.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = Directory })
            {
                // Cancelling leaves the current text unchanged.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Directory = dialog.SelectedPath;
                }
            }
        }
    }
}
