/*
 * Shows license documents embedded as .rtf resources and holds the wizard until the user ticks the
 * agreement checkbox. On entry it searches loaded assemblies whose full name starts with the
 * Setup.Controls. prefix for a resource ending in eula.rtf. It also searches for one ending in
 * wibu.rtf when the constructor asks for it, and adds one link line to the stack panel for each
 * document found. Clicking a link copies that resource to a temporary .rtf file and opens it, and
 * leaving by Next or Back detaches the per-visit handlers and deletes those files. With no
 * document at all the page marks itself complete and passes straight through, using its Tag as a
 * visited-before flag to choose the direction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

using SharpSetup.Base;

using _Talteto.Setup.Core;
using _Talteto.Setup.Controls.Dialog;

using System.IO;
using System.Linq;
using System.Reflection;

namespace _Talteto.Setup.Controls.Pages
{
    public class EulaPage : WizardPage, IComponentConnector
    {
        /// <summary>
        /// Compared case-insensitively with Assembly.FullName, which begins with the simple name,
        /// so only assemblies whose name starts with this text are searched for documents.
        /// </summary>
        const string cSetupControls = "Setup.Controls.";
        /// <summary>
        /// Suffixes are matched against manifest resource names, so a resource is found whatever
        /// namespace precedes the file name.
        /// </summary>
        const string cEulaRtf = "eula.rtf";
        const string cWibuRtf = "wibu.rtf";

        private bool mContentLoaded;
        /// <summary>
        /// Rebuilt on every entry that finds a document. The click handler looks links up here by
        /// reference, and both move handlers walk it to detach clicks and delete extracted files.
        /// </summary>
        private List<EulaHelper> mEulaList = new List<EulaHelper>();
        /// <summary>
        /// When false, the second document is never offered, even if it is embedded.
        /// </summary>
        private bool mShowWibuEula;

        /// <summary>
        /// Normally the page itself. Its Tag stays null until the first entry and is true
        /// afterwards, which tells Entered whether this is a return visit.
        /// </summary>
        private WizardPage mEulaPage;
        private StackPanel mEulaStackPanel;
        private CheckBox mEulaCheckBox;

        /// <summary>
        /// Path stays null until the first click extracts the document. Rtf holds the resource-name
        /// suffix to search for, not the document text.
        /// </summary>
        private class EulaHelper
        {
            public TextBlock TextBlock { get; set; }
            public Hyperlink Hyperlink { get; set; }
            public string Path { get; set; }
            public string Rtf { get; set; }
        }

        /// <summary>
        /// InitializeComponent runs first so Connect can fill the control fields. These three
        /// handlers stay for the page's lifetime, unlike the checkbox and link handlers, which are
        /// attached on each visit.
        /// </summary>
        public EulaPage(bool showWibuEula = false)
        {
            this.InitializeComponent();
            this.mEulaPage = this;
            this.Entered += this.WizardPage_Entered;
            this.MoveNext += this.WizardPage_MoveNext;
            this.MoveBack += this.WizardPage_MoveBack;
            this.mShowWibuEula = showWibuEula;
        }

        public void InitializeComponent()
        {
            if (mContentLoaded)
            {
                return;
            }

            mContentLoaded = true;

            System.Uri resourceLocater = new System.Uri("/Setup.Controls;component/pages/ui/EulaPage.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);

            this.IsPageComplete = false;
        }

        /// <summary>
        /// Ids 1 and 2 are the stack panel and the checkbox; the page root, whose Tag marks that
        /// this page was entered before, is the page itself.
        /// </summary>
        void IComponentConnector.Connect(int connectionId, object target)
        {
            // Ids not listed are ignored, but every call still marks the content as loaded.
            switch (connectionId)
            {
                case 0:
                    this.mEulaPage = (WizardPage)target;
                    break;
                case 1:
                    this.mEulaStackPanel = (StackPanel)target;
                    break;
                case 2:
                    this.mEulaCheckBox = (CheckBox)target;
                    break;
            }

            mContentLoaded = true;
        }

        private void WizardPage_Entered(object sender, _Talteto.Setup.Core.WizardChangeStepEventArgs e)
        {
            // Completion is reset on every visit, so an earlier agreement does not carry over.
            this.IsPageComplete = false;

            bool lHasEulaRtf = this.HasEulaRtf();
            // Because of the short-circuit, the second resource is searched for only when the
            // constructor flag is set.
            bool lHasWibuRtf = this.mShowWibuEula && this.HasWibuRtf();

            // Example: going forward on the first visit, Tag is null, so it becomes true and
            // SyncNext skips ahead. Coming back later, Tag is true and SyncBack keeps moving
            // backward, so an empty page is not left on screen.
            if (!lHasEulaRtf && !lHasWibuRtf)
            {
                this.IsPageComplete = true;

                if (this.mEulaPage.Tag != null)
                {
                    this.SyncBack();
                }
                else
                {
                    this.mEulaPage.Tag = true;
                    this.SyncNext();
                }
            }
            else
            {
                // On a return visit the link lines from the previous visit are removed and
                // forgotten before new ones are built, so the panel never lists the same document
                // twice.
                if (this.mEulaPage.Tag == null)
                {
                    this.mEulaPage.Tag = true;
                }
                else
                {
                    foreach (EulaHelper lEulaHelper in this.mEulaList)
                    {
                        this.mEulaStackPanel.Children.Remove(lEulaHelper.TextBlock);
                    }

                    this.mEulaList.Clear();
                }

                // create check box events
                if (this.mEulaCheckBox != null)
                {
                    // The box is cleared before the handlers are attached, and both move handlers
                    // detach them, so each visit holds one subscription and the terms must be
                    // agreed to again.
                    this.mEulaCheckBox.IsChecked = false;

                    this.mEulaCheckBox.Checked += this.mEulaCheckBox_Checked;
                    this.mEulaCheckBox.Unchecked += this.mEulaCheckBox_Unchecked;
                }

                if (lHasEulaRtf)
                {
                    EulaHelper lEulaHelper = CreateEulaHelper(Wizard.ProductInformation.Company, cEulaRtf);

                    this.mEulaList.Add(lEulaHelper);
                    // Inserting at Count - 1 keeps the panel's last child at the end. Example:
                    // with two children, the first link goes to index 1 and a second link to index
                    // 2, leaving the original last child after both.
                    this.mEulaStackPanel.Children.Insert(this.mEulaStackPanel.Children.Count - 1, lEulaHelper.TextBlock);
                }

                if (lHasWibuRtf)
                {
                    // The second document uses a fixed vendor name instead of the product's
                    // company.
                    EulaHelper lEulaHelper = CreateEulaHelper("Wibu-Systems AG", cWibuRtf);

                    this.mEulaList.Add(lEulaHelper);
                    this.mEulaStackPanel.Children.Insert(this.mEulaStackPanel.Children.Count - 1, lEulaHelper.TextBlock);
                }
            }
        }

        /// <summary>
        /// Builds a wrapping line reading "Click here to open &lt;company&gt; license-terms." in
        /// which only the last words are the link. Path is left unset for the click handler to
        /// fill.
        /// </summary>
        private EulaHelper CreateEulaHelper(string company, string rtf)
        {
            Hyperlink lHyperlink = new Hyperlink();
            lHyperlink.Click += this.mHyperlink_Click;
            lHyperlink.Inlines.Clear();
            lHyperlink.Inlines.Add(new Run() { Text = "license-terms" });

            TextBlock lTextBlock = new TextBlock()
            {
                Width = double.NaN,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                TextWrapping = TextWrapping.Wrap,
            };

            // Uses the application's ForegroundColor resource only when it is a SolidColorBrush;
            // otherwise the default foreground remains.
            SolidColorBrush lForegroundColorBrush = Application.Current.TryFindResource("ForegroundColor") as SolidColorBrush;
            if (lForegroundColorBrush != null)
            {
                lTextBlock.Foreground = lForegroundColorBrush;
            }

            lTextBlock.Inlines.Clear();
            lTextBlock.Inlines.Add(new Run() { Text = "Click here to open " + company + " " });
            lTextBlock.Inlines.Add(lHyperlink);
            lTextBlock.Inlines.Add(new Run() { Text = "." });


            return new EulaHelper()
            {
                TextBlock = lTextBlock,
                Hyperlink = lHyperlink,
                Rtf = rtf
            };
        }

        /// <summary>
        /// True when any loaded assembly with the Setup.Controls. prefix lists a resource ending in
        /// eula.rtf. Assemblies not yet loaded into the domain are not seen.
        /// </summary>
        private bool HasEulaRtf()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(fAssembly => fAssembly.FullName.StartsWith(cSetupControls, StringComparison.InvariantCultureIgnoreCase))
                .Any(fAssembly => fAssembly.GetManifestResourceNames().Any(fName => fName.EndsWith(cEulaRtf, StringComparison.InvariantCultureIgnoreCase)));
        }

        /// <summary>
        /// Same search as HasEulaRtf, but with the wibu.rtf suffix.
        /// </summary>
        private bool HasWibuRtf()
        {
             return AppDomain.CurrentDomain.GetAssemblies()
                .Where(fAssembly => fAssembly.FullName.StartsWith(cSetupControls, StringComparison.InvariantCultureIgnoreCase))
                .Any(fAssembly => fAssembly.GetManifestResourceNames().Any(fName => fName.EndsWith(cWibuRtf, StringComparison.InvariantCultureIgnoreCase)));
        }

        /// <summary>
        /// Finds the helper that owns the clicked link, extracts its resource to disk if no file
        /// exists yet, then opens the file. A click from a link not in the list does nothing.
        /// </summary>
        private void mHyperlink_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Hyperlink lHyperlink)
            {
                EulaHelper lEulaHelper = this.mEulaList.FirstOrDefault(eula => object.Equals(eula.Hyperlink, lHyperlink));
                if (lEulaHelper != null)
                {
                    // An existing extracted file is reused, so repeated clicks during one visit
                    // open the same file without copying it again.
                    if (string.IsNullOrWhiteSpace(lEulaHelper.Path) || !File.Exists(lEulaHelper.Path))
                    {
                        try
                        {
                            foreach (Assembly lAssembly in AppDomain.CurrentDomain.GetAssemblies())
                            {
                                if (lAssembly.FullName.StartsWith(cSetupControls, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // Takes the first resource in this assembly whose name ends
                                    // with the helper's suffix, ignoring case.
                                    string lManifestResourceName = lAssembly.GetManifestResourceNames().FirstOrDefault(fName => fName.EndsWith(lEulaHelper.Rtf, StringComparison.InvariantCultureIgnoreCase));
                                    if (!string.IsNullOrWhiteSpace(lManifestResourceName))
                                    {
                                        using (Stream lResourceStream = lAssembly.GetManifestResourceStream(lManifestResourceName))
                                        {
                                            if (lResourceStream != null)
                                            {
                                                // Only the first extraction picks a new temp name.
                                                // After that, Path already points at the .rtf file
                                                // and is reused.
                                                if (string.IsNullOrWhiteSpace(lEulaHelper.Path))
                                                {
                                                    // create temp path; only its name is kept, for
                                                    // the .rtf file below
                                                    lEulaHelper.Path = Path.GetTempFileName();
                                                    File.Delete(lEulaHelper.Path);
                                                }

                                                // write rtf to temp path
                                                lEulaHelper.Path = Path.Combine(Path.GetDirectoryName(lEulaHelper.Path), Path.GetFileNameWithoutExtension(lEulaHelper.Path) + ".rtf");
                                                // Example: a temp name tmpA1.tmp yields tmpA1.rtf in
                                                // the same folder. FileMode.Create overwrites any
                                                // file already there.
                                                using (FileStream lFileStream = File.Open(lEulaHelper.Path, FileMode.Create))
                                                {
                                                    lResourceStream.CopyTo(lFileStream);
                                                }
                                            }

                                            // Stops at the first assembly that lists a matching
                                            // resource, whether or not its stream could be opened.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception err)
                        {
                            // Extraction errors are only traced. The check below then finds no
                            // file, and the click has no visible effect.
                            Trace.WriteLine(err.Message);
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(lEulaHelper.Path) && File.Exists(lEulaHelper.Path))
                    {
                        // Opens the extracted document through Process.Start with its file path.
                        Process.Start(lEulaHelper.Path);
                    }
                }
            }
        }

        /// <summary>
        /// Unticking the agreement blocks moving on again.
        /// </summary>
        private void mEulaCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            this.IsPageComplete = false;
        }

        /// <summary>
        /// While documents are shown, ticking the agreement is the only way the page becomes
        /// complete.
        /// </summary>
        private void mEulaCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            this.IsPageComplete = true;
        }

        /// <summary>
        /// Leaving forward detaches the checkbox and link handlers added on entry, so the next
        /// visit does not subscribe twice. It also deletes any extracted documents.
        /// </summary>
        private void WizardPage_MoveNext(object sender, _Talteto.Setup.Core.WizardChangeStepEventArgs e)
        {
            if (this.mEulaCheckBox != null)
            {
                this.mEulaCheckBox.Checked -= this.mEulaCheckBox_Checked;
                this.mEulaCheckBox.Unchecked -= this.mEulaCheckBox_Unchecked;
            }

            foreach (EulaHelper lEulaHelper in this.mEulaList)
            {
                if (lEulaHelper.Hyperlink != null)
                {
                    lEulaHelper.Hyperlink.Click -= this.mHyperlink_Click;
                }

                if (!string.IsNullOrWhiteSpace(lEulaHelper.Path) && File.Exists(lEulaHelper.Path))
                {
                    try
                    {
                        // A failed delete is only traced, so moving on is not blocked.
                        File.Delete(lEulaHelper.Path);
                    }
                    catch (Exception err)
                    {
                        Trace.WriteLine(err.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Leaving backward performs the same cleanup as MoveNext.
        /// </summary>
        private void WizardPage_MoveBack(object sender, _Talteto.Setup.Core.WizardChangeStepEventArgs e)
        {
            if (this.mEulaCheckBox != null)
            {
                this.mEulaCheckBox.Checked -= this.mEulaCheckBox_Checked;
                this.mEulaCheckBox.Unchecked -= this.mEulaCheckBox_Unchecked;
            }

            foreach (EulaHelper lEulaHelper in this.mEulaList)
            {
                if (lEulaHelper.Hyperlink != null)
                {
                    lEulaHelper.Hyperlink.Click -= this.mHyperlink_Click;
                }

                if (!string.IsNullOrWhiteSpace(lEulaHelper.Path) && File.Exists(lEulaHelper.Path))
                {
                    try
                    {
                        File.Delete(lEulaHelper.Path);
                    }
                    catch (Exception err)
                    {
                        Trace.WriteLine(err.Message);
                    }
                }
            }
        }
    }
}
