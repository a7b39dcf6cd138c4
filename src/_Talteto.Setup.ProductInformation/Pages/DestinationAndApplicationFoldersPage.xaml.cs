/*
 * Fills the wizard page with the installer's software unit and system version details when the
 * page is entered, then locks those boxes against editing. The system version row appears only
 * when the installer gives a system version, and the base version row only when both are given.
 * The check-box handlers later switch the system version box between locked and editable.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

using _Talteto.Setup.Core;
using _Talteto.Setup.Controls;

using SoftwareUnitInstaller;

namespace _Talteto.Setup.ProductInformation.Pages
{
    /// <summary>
    /// Interaction logic for DestinationAndApplicationFoldersPage.xaml
    /// </summary>
    public partial class DestinationAndApplicationFoldersPage : WizardPage
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DestinationAndApplicationFoldersPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Uses Hidden rather than Collapsed, so the headline and box keep their layout space and
        /// the rows below do not shift.
        /// </summary>
        void SetSystemVersionVisibility( Boolean visible )
        {
            if( visible == true)
            {
                mSystemVersionTextBox.Visibility = Visibility.Visible;
                mSystemVersionHeadline.Visibility = Visibility.Visible;
            }
            else
            {
                mSystemVersionTextBox.Visibility = Visibility.Hidden;
                mSystemVersionHeadline.Visibility = Visibility.Hidden;
            }
        }
        /// <summary>
        /// Works like the system version helper, for the base version headline and box.
        /// </summary>
        void SetSystemBaseVersionVisibility( Boolean visible )
        {
            if( visible == true)
            {
                mSystemVersionBaseTextBox.Visibility = Visibility.Visible;
                mSystemVersionBaseHeadline.Visibility = Visibility.Visible;
            }
            else
            {
                mSystemVersionBaseTextBox.Visibility = Visibility.Hidden;
                mSystemVersionBaseHeadline.Visibility = Visibility.Hidden;
            }
        }
        /// <summary>
        /// Event handler for WizardPage.Entering event
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">Event arguments</param>
        private void WizardPage_Entering(object sender, WizardChangeStepEventArgs e)
        {

            // With an empty unit name nothing is filled in or hidden, and the boxes keep the text,
            // visibility and enabled state the XAML gives them.
            if ( Installer.SoftwareUnitName.Length > 0 )
            {
                mSoftwareUnitNameTextBox.Text = Installer.SoftwareUnitName;

                if (Installer.SoftwareUnitVersion.Length > 0 )
                {
                    // Appends the version after one space, so a name of Unit with version 2.1
                    // shows as "Unit 2.1".
                    mSoftwareUnitNameTextBox.Text += " " + Installer.SoftwareUnitVersion;
                }
                if( Installer.SystemVersion.Length > 0 )
                {
                    mSystemVersionTextBox.Text = Installer.SystemVersion;
                    // A base version is shown only under a system version. With no system version,
                    // the branch below hides both rows.
                    if( Installer.SystemVersionBase.Length > 0)
                    {
                        mSystemVersionBaseTextBox.Text = Installer.SystemVersionBase;

                        SetSystemBaseVersionVisibility(true);

                    }
                    else
                    {
                        SetSystemBaseVersionVisibility(false);
                    }
                    SetSystemVersionVisibility(true);
                }
                else
                {
                    SetSystemVersionVisibility(false);
                    SetSystemBaseVersionVisibility(false);
                }

                // All three boxes are disabled even when their rows are hidden, so the user cannot
                // change the installer-supplied values.
                mSoftwareUnitNameTextBox.IsEnabled = false;
                mSystemVersionTextBox.IsEnabled = false;
                mSystemVersionBaseTextBox.IsEnabled = false;
            }
        }

        /// <summary>
        /// Event handler for WizardPage.MoveNext event
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">Event arguments</param>
        private void WizardPage_MoveNext(object sender, WizardChangeStepEventArgs e)
        {
        }

        /// <summary>
        /// Checking locks the system version box. Unchecking enables it again, even though entering
        /// the page disabled it.
        /// </summary>
        private void tcAddToSystemVersion_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            mSystemVersionTextBox.IsEnabled = false;
        }

        private void tcAddToSystemVersion_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            mSystemVersionTextBox.IsEnabled = true;
        }
    }
}
