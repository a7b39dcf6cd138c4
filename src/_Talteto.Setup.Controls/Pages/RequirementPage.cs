using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using _Talteto.Setup.Core;

namespace _Talteto.Setup.Controls.Pages
{
    /// <summary>
    /// Lists only the requirements that are not met. The page becomes complete once every
    /// requirement passes.
    /// </summary>
    public class RequirementPage : WizardPage, IComponentConnector
    {
        /// <summary>
        /// A temp file name is reserved when the page is built. It holds the saved installer
        /// session between entering and leaving the page.
        /// </summary>
        private readonly string mTempName = Path.GetTempFileName();
        private ItemsControl mItemsControl;

        private Button mRefreshButton;

        private bool _contentLoaded;

        /// <summary>
        /// EventHandler when a property of an IRequirement was changed
        /// </summary>
        private System.ComponentModel.PropertyChangedEventHandler mPropertyChangedEventHandler;

        /// <summary>
        /// List containing all IRequirement classes to check
        /// </summary>
        private readonly List<IRequirement> mIRequirementClasses;

        /// <summary>
        /// List containing all IRequirements that are currently unfulfilled and
        /// thus are displayed in the list box, too.
        /// </summary>
        private List<IRequirement> mRequiredClasses;

        #region Constructors

        public RequirementPage(List<IRequirement> requirementClasses)
        {
            mIRequirementClasses = requirementClasses;

            InitializeComponent();
            Entered += WizardPage_Entered;
            MoveNext += WizardPage_Move;
            MoveBack += WizardPage_Move;
        }

        public void InitializeComponent()
        {
            if (_contentLoaded == true)
            {
                return;
            }

            _contentLoaded = true;

            System.Uri resourceLocator = new System.Uri("/Setup.Controls;component/pages/ui/RequirementPage.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocator);

            this.mRequiredClasses = new List<IRequirement>();
            this.IsPageComplete = false;

            this.mPropertyChangedEventHandler = new PropertyChangedEventHandler(this.RunningChanged);
        }
        #endregion

        void IComponentConnector.Connect(int connectionId, object target)
        {
            _contentLoaded = true;

            switch (connectionId)
            {
                case 1:
                    this.mItemsControl = target as ItemsControl;
                    return;
                case 2:
                    this.mRefreshButton = target as Button;
                    if (this.mRefreshButton != null)
                    {
                        this.mRefreshButton.Click += new RoutedEventHandler(this.RefreshButton_Click);
                    }
                    return;
            }
        }

        /// <summary>
        /// Event handler for property changed event of an IRequirement.
        /// The list of unfulfilled requirements is updated.
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">The event parameters</param>
        public void RunningChanged(object sender, PropertyChangedEventArgs e)
        {
            this.updateRequirements();
        }

        /// <summary>
        /// The session is saved and closed while the checks run, and WizardPage_Move reopens it
        /// from the same file. ItemsSource is a plain List that raises no change notices, so each
        /// update calls Items.Refresh.
        /// </summary>
        private void WizardPage_Entered(object sender, _Talteto.Setup.Core.WizardChangeStepEventArgs e)
        {
            mItemsControl.ItemsSource = mRequiredClasses;
            SharpSetup.Base.MsiConnection.Instance.SaveToFile(mTempName);
            SharpSetup.Base.MsiConnection.Instance.CloseCurrent();
            updateRequirements();
        }

        /// <summary>
        /// Event handler for button used for refreshing the list
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">The event parameters</param>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            this.updateRequirements();
        }

        /// <summary>
        /// Updates the list of IRequirements to be displayed in the list box.
        /// i.e. removes all IRequirements that have CheckRequirements() == true
        /// and adds all new ones with CheckRequirements() == false
        /// </summary>
        private void updateRequirements()
        {
            // remove event handler from all registered IRequirements to avoid
            // multiple calls of the event handler
            foreach (IRequirement requirement in this.mRequiredClasses)
            {
                requirement.PropertyChanged -= this.mPropertyChangedEventHandler;
            }

            // clear whole listbox
            this.mRequiredClasses.Clear();

            // The refresh button stays hidden during the check and is shown again only if
            // something is still unmet.
            this.mRefreshButton.Visibility = Visibility.Hidden;
            mItemsControl.Items.Refresh();

            // loop over all IRequirements and update the ListBox as needed
            foreach (IRequirement requirement in this.mIRequirementClasses)
            {
                // if a requirement is not fulfilled, add it to the list and register a event handler
                if (requirement.CheckRequirement() == false)
                {
                    // A PropertyChanged from any listed requirement reruns the whole check, not
                    // just that one item.
                    this.mRequiredClasses.Add(requirement);
                    requirement.PropertyChanged += this.mPropertyChangedEventHandler;
                }
            }

            // if all requirements are fulfilled, the page is complete
            if (this.mRequiredClasses.Count == 0)
            {
                this.IsPageComplete = true;
                this.Description = "All requirements are fulfilled.";
                this.mRefreshButton.Visibility = Visibility.Hidden;
            }
            else
            {
                this.IsPageComplete = false;
                this.mRefreshButton.Visibility = Visibility.Visible;
            }

            mItemsControl.Items.Refresh();
        }

        /// <summary>
        /// The session is reopened before the temp file is deleted, because the file is its only
        /// saved copy.
        /// </summary>
        private void WizardPage_Move(object sender, _Talteto.Setup.Core.WizardChangeStepEventArgs e)
        {
            SharpSetup.Base.MsiConnection.Instance.OpenFromFile(mTempName);

            if (File.Exists(mTempName))
            {
                File.Delete(mTempName);
            }
        }
    }
}
