using System.Windows.Controls;
using SharpSetup.Base;
using _Talteto.Setup.Controls.Dialog;

namespace _Talteto.Setup.Controls
{
    /// <summary>
    /// Follows the installation while it listens, and keeps the last error reported.
    /// </summary>
    public class InstallerProgress : ProgressBar
    {
        public ErrorMessage LastError { get; private set; }

        public void StartListening()
        {
            // Cleared on each start so an error from an earlier run is not reported again.
            LastError = null;
            MsiConnection.Instance.Progress += Installer_Progress;
            MsiConnection.Instance.Error += Installer_Error;
        }

        public void StopListening()
        {
            MsiConnection.Instance.Progress -= Installer_Progress;
            MsiConnection.Instance.Error -= Installer_Error;
        }

        private void Installer_Progress(int percent)
        {
            // WPF controls may only be changed on their own thread, so Value is set through the
            // dispatcher.
            Dispatcher.Invoke(() => Value = percent);
        }

        private void Installer_Error(string message)
        {
            LastError = new ErrorMessage("Error during installation", message, "", MsiConnection.Instance.LogFile);
        }
    }
}
