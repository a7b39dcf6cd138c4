/*
 * Hosts the setup wizard in a templated window. A Frame shows each wizard page, and the Back,
 * Next, Cancel and Finish buttons plus the title-bar parts drive the Wizard. Template parts are
 * looked up once in OnApplyTemplate, which then starts the wizard. Each StepChanged event shows
 * the loading element, navigates the frame and rebinds Next to the new step. The frame's Navigated
 * event then refreshes the buttons and header, and ContentRendered reports the load to the wizard.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using _Talteto.Setup.Core;
using System.Windows.Threading;

namespace _Talteto.Setup.Controls.Window
{
    /// <summary>
    /// The template must supply every PART_ element looked up in InitializeComponents. All except
    /// the two hyperlinks are used without a null check.
    /// </summary>
    public class SetupWindow : System.Windows.Window
    {
        #region Variables
        // ReSharper disable InconsistentNaming
        protected Button mBackButton;
        protected Button mNextButton;
        protected Button mCancelButton;
        protected Button mFinishButton;
        protected FrameworkElement mCloseHeaderPart;
        protected Frame mMainFrame;
        protected NavHeader mNavHeader;
        protected FrameworkElement mLoading;
        // ReSharper restore InconsistentNaming

        private Binding mIsPageCompleteBinding;
        #endregion Variables
        #region Initialization

        /// <summary>
        /// Makes WPF look up a style keyed by this type, which is where the window's template and
        /// its PART_ elements come from.
        /// </summary>
        static SetupWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SetupWindow), new FrameworkPropertyMetadata(typeof(SetupWindow)));
        }

        public SetupWindow()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>
        /// Wizard is set only here, and OnApplyTemplate uses it, so the window has to be built
        /// through this constructor. With ExternalLoadedEvent set, the window itself calls
        /// Wizard.PageLoaded once the frame has rendered a page.
        /// </summary>
        public SetupWindow(IProductInformation productInfo) : this()
        {
            Wizard = new Wizard(productInfo) { ExternalLoadedEvent = true };
            Wizard.StepChanged += StepChanged;
            Title = productInfo.ProductFullName + Wizard.PlatformText;
        }

        #endregion Initialization

        private void StepChanged(object sender, StepChangedEventArgs e)
        {
            // The loading element stays visible until Navigated decides whether to hide it. On
            // Error, ErrorCancel, ErrorFinish and Total pages it is left showing.
            mLoading.Visibility = Visibility.Visible;
            mMainFrame.Navigate(e.CurrentPage);
            UpdateBinding();
        }

        /// <summary>
        /// The binding's Source is a fixed step object, so it has to be replaced on every step.
        /// Clearing first detaches Next from the previous step's IsPageComplete.
        /// </summary>
        private void UpdateBinding()
        {

            // Clear Old Binding if anything is inside
            BindingOperations.ClearBinding(mNextButton, IsEnabledProperty);
            // New Binding
            mIsPageCompleteBinding = new Binding("IsPageComplete") { Mode = BindingMode.OneWay, Source = Wizard.CurrentStep };
            mNextButton.SetBinding(IsEnabledProperty, mIsPageCompleteBinding);
        }

        /// <summary>
        /// Order matters here. The parts must be found before the first Next, because Next raises
        /// StepChanged, which uses mLoading, mMainFrame and mNextButton.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            InitializeComponents();
            Wizard.InitializeLifecycleAction("Initialization");
            Wizard.Next();
        }

        private void InitializeComponents()
        {
            FrameworkElement minimizePart = (FrameworkElement)Template.FindName("PART_Minimize", this);
            minimizePart.MouseLeftButtonUp += Minimize;
            mCloseHeaderPart = (FrameworkElement)Template.FindName("PART_Close", this);
            mCloseHeaderPart.MouseLeftButtonUp += Close;
            FrameworkElement titlePart = (FrameworkElement)Template.FindName("PART_Title", this);
            titlePart.MouseLeftButtonDown += DragMove;

            Hyperlink homepageLink = (Hyperlink)Template.FindName("PART_Homepage", this);
            if (homepageLink != null)
            {
                homepageLink.Click += HyperLink_Click;
            }
            Hyperlink youTubeChannelLink = (Hyperlink)Template.FindName("PART_YouTubeChannel", this);
            if (youTubeChannelLink != null)
            {
                youTubeChannelLink.Click += HyperLink_Click;
            }
            // Shown from the start, so the loading element covers the time until the first page
            // has navigated.
            mLoading = (FrameworkElement)Template.FindName("PART_LoadAnimation", this);
            mLoading.Visibility = Visibility.Visible; 
            mBackButton = (Button)Template.FindName("PART_BackButton", this);
            mNextButton = (Button)Template.FindName("PART_NextButton", this);
            mCancelButton = (Button)Template.FindName("PART_CancelButton", this);
            mFinishButton = (Button)Template.FindName("PART_FinishButton", this);
            mMainFrame = (Frame)Template.FindName("PART_MainFrame", this);
            mNavHeader = (NavHeader)Template.FindName("PART_NavHeader", this);

            mNavHeader.ProductInformation = Wizard.ProductInformation;

            mBackButton.Click += BackButton_Click;
            mNextButton.Click += NextButton_Click;
            mCancelButton.Click += CancelButton_Click;
            mFinishButton.Click += FinishButton_Click;

            mMainFrame.Navigated += Navigated;
            mMainFrame.ContentRendered += PageContentRendered;
        }

        private void PageContentRendered(object sender, EventArgs e)
        {
            Wizard.PageLoaded();
        }

        #region Private functions

        private void Minimize(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void HyperLink_Click(object sender, RoutedEventArgs e)
        {
            // Both template hyperlinks share this handler. The exact type check ignores any other
            // sender, and the link's NavigateUri is passed to Process.Start to open it.
            if (sender.GetType() == typeof(Hyperlink))
            {
                Process.Start(((Hyperlink)sender).NavigateUri.ToString());
            }
        }

        private void DragMove(object sender, MouseButtonEventArgs e)
        {
           DragMove();
        }

        /// <summary>
        /// Derives every button state from the current step. For example, a Finished step that can
        /// close hides Next and shows Finish instead of Cancel. A step that cannot close disables
        /// Cancel and the close part, then returns early, leaving Cancel and Finish visibility as
        /// they were.
        /// </summary>
        private void UpdateButtonStates()
        {
            if (Wizard.IsNextInstallPage())
            {
                mNextButton.Content = "install";
            }
            else if (Wizard.IsNextRemovePage())
            {
                mNextButton.Content = "remove";
            }
            else
            {
                mNextButton.Content = "next";
            }

            // Back is hidden when the history is empty, whatever CanBack would say.
            if (Wizard.StepHistory.Count == 0 || !Wizard.CanBack())
            {
                mBackButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                mBackButton.Visibility = Visibility.Visible;
            }
            if (!Wizard.CanNext())
            {
                mNextButton.Visibility = Visibility.Collapsed;
            }
            else if (Wizard.CurrentStep.WizardPageType == PageType.Total || Wizard.CurrentStep.WizardPageType == PageType.Error
                                                                         || Wizard.CurrentStep.WizardPageType ==
                                                                         PageType.ErrorCancel ||
                                                                         Wizard.CurrentStep.WizardPageType == PageType.ErrorFinish ||
                                                                         Wizard.CurrentStep.WizardPageType ==
                                                                         PageType.Finished)
            {
                mNextButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                mNextButton.Visibility = Visibility.Visible;
            }

            // This early return skips the Cancel/Finish swap, so those buttons keep their earlier
            // visibility, only disabled.
            if (!Wizard.CurrentStep.CanClose())
            {
                mCancelButton.IsEnabled = false;
                mCloseHeaderPart.IsEnabled = false;
                return;
            }
            if (Wizard.CurrentStep.WizardPageType == PageType.Finished)
            {
                mCancelButton.Visibility = Visibility.Collapsed;
                mFinishButton.Visibility = Visibility.Visible;
            }
            else
            {
                mCancelButton.Visibility = Visibility.Visible;
                mFinishButton.Visibility = Visibility.Collapsed;
            }
            mCancelButton.IsEnabled = true;
            mCloseHeaderPart.IsEnabled = true;
        }

        #endregion Private functions

        #region Events

        /// <summary>
        /// Runs after the frame has shown the page, so the buttons and header match
        /// Wizard.CurrentStep. The loading element is hidden on every page type except Error,
        /// ErrorCancel, ErrorFinish and Total.
        /// </summary>
        private void Navigated(object sender, NavigationEventArgs e)
        {
            UpdateButtonStates();
            mNavHeader.Title = Wizard.CurrentStep.Title;
            mNavHeader.Description = Wizard.CurrentStep.Description;

            if (Wizard.CurrentStep.WizardPageType != PageType.Error && Wizard.CurrentStep.WizardPageType != PageType.ErrorCancel
                && Wizard.CurrentStep.WizardPageType != PageType.ErrorFinish && Wizard.CurrentStep.WizardPageType != PageType.Total)
            {
                mLoading.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Only a successful Finish closes anything. The wizard is closed first, then the
        /// dispatcher is asked to shut down, then the window closes.
        /// </summary>
        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            if (Wizard.Finish())
            {
                Wizard.Close();
                System.Windows.Application.Current.Dispatcher.InvokeShutdown();
                Close();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation is asked only when the step can close, with No as the default button.
            // Even after Yes, nothing happens unless the wizard allows cancelling.
            if (Wizard.CurrentStep.CanClose() && System.Windows.MessageBox.Show(this, "Are you sure you want to cancel " + Title + " installation?", Title + " - Setup", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                if (Wizard.CanCancel())
                {
                    Wizard.Cancel();
                    System.Windows.Application.Current.Dispatcher.InvokeShutdown();
                    Close();
                }
            }
        }

        /// <summary>
        /// The title-bar close part goes to Finish on a finished page and to Cancel otherwise, so
        /// it passes through the same checks and confirmation as the buttons.
        /// </summary>
        private void Close(object sender, MouseButtonEventArgs e)
        {
            if (Wizard.CurrentStep.CanClose())
            {
                if (Wizard.CurrentStep.WizardPageType == PageType.Finished)
                {
                    FinishButton_Click(sender, e);
                }
                else
                {
                    CancelButton_Click(sender, e);
                }
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            Wizard.Next();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            Wizard.Back();
        }

        #endregion Events

        #region Public Variables

        public Wizard Wizard { get; }

        /// <summary>
        /// True while there is no current step, so the busy state between pages counts as complete.
        /// </summary>
        public bool IsPageComplete
        {
            get
            {
                // Busy Indicatior has no Page and is not Pageable
                return Wizard.CurrentStep == null || Wizard.CurrentStep.IsPageComplete;
            }
        }
        #endregion Public Variables 
    }
}
