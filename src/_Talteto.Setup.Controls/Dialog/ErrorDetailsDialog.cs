/*
 * Shows a templated error window built from an ErrorMessage: the constructor stores the message,
 * and once the template is applied the caption, detail text and buttons are looked up by PART_
 * name and filled in. Any part the template lacks is skipped. The open-log button is shown only
 * when the log path names an existing file, and clicking it passes that path to Process.Start.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace _Talteto.Setup.Controls.Dialog
{
    /// <summary>
    /// Shows exception error messages of the Setup with optional log file
    /// </summary>
    public class ErrorDetailsDialog : System.Windows.Window
    {
        protected Button mOKButton;
        protected Button mOpenLogButton;
        protected ErrorMessage mErrorMessage;

        static ErrorDetailsDialog()
        {
            // Makes WPF look up this type's default style, which has to supply the template
            // holding the PART_ elements.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ErrorDetailsDialog), new FrameworkPropertyMetadata(typeof(ErrorDetailsDialog)));
        }

        /// <summary>
        /// c'tor
        /// </summary>
        /// <param name="message">exception message which need further details</param>
        public ErrorDetailsDialog(ErrorMessage message)
        {
            this.SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            this.mErrorMessage = message;
        }

        /// <summary>
        /// initializes all components
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Template parts exist only after the template is applied, so they are looked up here
            // rather than in the constructor.
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            mOKButton = this.Template.FindName("PART_OKButton", this) as Button;
            mOpenLogButton = this.Template.FindName("PART_OpenLogButton", this) as Button;

            var caption = this.Template.FindName("PART_Caption", this) as TextBlock;
            var message = this.Template.FindName("PART_Message", this) as TextBlock;

            // The window title is set whether or not the caption part exists.
            this.Title = mErrorMessage.Caption;

            if (caption != null && !String.IsNullOrEmpty(mErrorMessage.Message))
            {
                // Trailing newlines are removed, so "Copy failed\n\n" shows as "Copy failed".
                var text = mErrorMessage.Message.TrimEnd(new char[] { '\n' }).TrimEnd(new char[] { '\n' });
                caption.Text = text;
            }

            if (message != null && !String.IsNullOrEmpty(mErrorMessage.DetailMessage))
            {
                // Only leading newlines are removed from the detail text.
                var text = mErrorMessage.DetailMessage.TrimStart(new char[] { '\n' });
                message.Text = text;
            }

            if (mOKButton != null)
            {
                this.mOKButton.Click += new RoutedEventHandler(Close);
            }

            if (mOpenLogButton != null)
            {
                // Checked once here, so the file must exist when the template is applied for the
                // button to appear.
                if (this.mErrorMessage.LogFileSpecified)
                {
                    mOpenLogButton.Visibility = Visibility.Visible;
                    mOpenLogButton.Click += new RoutedEventHandler(OpenLogFile);
                }
                else
                {
                    mOpenLogButton.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Handler form of Close for the OK button; it calls the parameterless Window.Close.
        /// </summary>
        private void Close(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OpenLogFile(object sender, RoutedEventArgs e)
        {
            // Checked again because the file may be deleted after the button was shown.
            if (mErrorMessage.LogFileSpecified) Process.Start(new ProcessStartInfo(mErrorMessage.LogFile));
        }
    }

    public class ErrorMessage
    {
        public ErrorMessage(string caption, string message, string detailMessage = "", string logFile = "")
        {
            this.Caption = caption;
            this.Message = message;
            this.DetailMessage = detailMessage;
            this.LogFile = logFile;
        }

        public string Caption { get; }

        public string Message { get; }

        public string DetailMessage { get; }

        /// <summary>
        /// Evaluated on every read, so it reflects whether the file exists on disk at that moment.
        /// </summary>
        public bool LogFileSpecified { get => !string.IsNullOrEmpty(LogFile) && System.IO.File.Exists(LogFile); }

        public string LogFile { get; }
    }
}
