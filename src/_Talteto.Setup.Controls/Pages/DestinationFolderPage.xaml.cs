/*
 * Shows INSTALLDIR in a folder picker and writes the chosen folder back. It first treats
 * INSTALLDIR as a directory path. Once a path read or write throws, mIsProperty switches the page
 * to plain property access.
 */
using _Talteto.Setup.Core;
using SharpSetup.Base;
using System.Diagnostics;

namespace _Talteto.Setup.Controls.Pages
{
    public partial class DestinationFolderPage : WizardPage
    {
        /// <summary>
        /// Only ever set to true, never reset, so after one failed path call the page stays in
        /// property mode for its lifetime.
        /// </summary>
        private bool mIsProperty = false;
        public DestinationFolderPage() : base()
        {
            InitializeComponent();
        }
        private void WizardPage_Entering(object sender, WizardChangeStepEventArgs e)
        {
            try
            {
                mInstallDirFolderPicker.Directory = MsiConnection.Instance.GetPath("INSTALLDIR");
            }
            catch (System.Exception ex)
            {
                mIsProperty = true;
                Trace.WriteLine(ex.Message);
            }
            // This is also true when an earlier entry or move failed. The path read above still
            // runs each time, but its result is then replaced by the property value.
            if (mIsProperty)
            {
                try
                {
                    mInstallDirFolderPicker.Directory = MsiConnection.Instance.GetProperty("INSTALLDIR");
                }
                catch (System.Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
        }
        private void WizardPage_MoveNext(object sender, WizardChangeStepEventArgs e)
        {
            // An invalid folder is simply not written, and the event arguments are left untouched.
            if (mInstallDirFolderPicker.IsValid)
            {
                if (!mIsProperty)
                {
                    try
                    {
                        MsiConnection.Instance.SetPath("INSTALLDIR", mInstallDirFolderPicker.Directory);
                    }
                    catch (System.Exception ex)
                    {
                        // A failed SetPath only sets the flag and does not retry as a property, so
                        // this move writes nothing. Later entries and moves use the property.
                        mIsProperty = true;
                        Trace.WriteLine(ex.Message);
                    }
                }
                else
                {
                    try
                    {
                        MsiConnection.Instance.SetProperty("INSTALLDIR", mInstallDirFolderPicker.Directory);
                    }
                    catch (System.Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                    }
                }
            }
        }
    }
}
