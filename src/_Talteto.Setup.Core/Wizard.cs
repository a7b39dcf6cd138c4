/*
 * Drives a setup wizard over a linked list of pages, where one page instance may appear more than
 * once. AddStep and InsertAfter place pages, and Next and Back move the current page along the
 * list. StepHistory records each page that is left, so Back can return to it while skipping
 * transitional pages. AddStep fills each page with the product's names and version and a link back
 * to the wizard. LifecycleAction drops the pages after the current one before the product's own
 * LifecycleAction runs, and Cancel, Close and Finish close the shared MSI connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SharpSetup.Base;

namespace _Talteto.Setup.Core
{
    public class Wizard
    {
        private readonly LinkedList<IWizardPage> mStepList;
        private readonly Dictionary<string, object> mOptionsDictionary;
        /// <summary>
        /// Keeps consecutive AddStep calls in order: with list A,B and current page A, adding X
        /// then Y gives A,X,Y,B. ClearPendingSteps resets it.
        /// </summary>
        private IWizardPage mLastInserted;
        /// <summary>
        /// The list node of the current page, so a page added twice is found at the place the
        /// wizard stands on and not at its first place in the list.
        /// </summary>
        private LinkedListNode<IWizardPage> mCurrentNode;

        /// <summary>
        /// Pushed by Next before each move and popped by Back.
        /// </summary>
        public Stack<IWizardPage> StepHistory { get; }

        public Wizard(IProductInformation productInformation)
        {
            mStepList = new LinkedList<IWizardPage>();
            this.mOptionsDictionary = new Dictionary<string, object>();
            StepHistory = new Stack<IWizardPage>();
            this.ProductInformation = productInformation;
        }

        public event StepChangedEvent StepChanged;

        public delegate void StepChangedEvent(object sender, StepChangedEventArgs e);

        public IWizardPage CurrentStep { get; set; }
        public IProductInformation ProductInformation { get; }

        public Dictionary<string, string> CommandLineMSIOptions { get; set; }

        public string PlatformText
        {
            get
            {
                string result = string.Empty;

                if (!string.IsNullOrWhiteSpace(ProductInformation.MSIFile) && File.Exists(ProductInformation.MSIFile))
                {
                    // when the platform of the OS doesn't match the platform of the MSI add the platform of the MSI at the end of the product name => "MyApplication (x86)"
                    Helper.Platform targetPlatform = Helper.GetTargetPlatform(ProductInformation.MSIFile);
                    // Example: on a 64-bit OS an x86 MSI gives " (x86)", and an x64 MSI gives an
                    // empty string.
                    if ((Environment.Is64BitOperatingSystem && targetPlatform != Helper.Platform.x64) ||
                        (!Environment.Is64BitOperatingSystem && targetPlatform != Helper.Platform.x86))
                    {
                        result = $" ({targetPlatform})";
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// When true, OnPageLoaded runs only through PageLoaded instead of right after each step
        /// change.
        /// </summary>
        public bool ExternalLoadedEvent { private get; set; }

        public void ClearPendingSteps()
        {
            LinkedListNode<IWizardPage> currentNode = FindCurrentNode();
            // Removes every node after the current one; when no node holds the current page,
            // nothing is removed.
            while (currentNode?.Next != null)
                mStepList.Remove(currentNode.Next);
            mLastInserted = null;
        }

        public void AddStep(IWizardPage step)
        {
            // duplicates are allowed
            InitializeStep(step);
            // Before the wizard starts, steps are appended in the order they are added.
            if (CurrentStep == null)
            {
                // no initial step
                mStepList.AddLast(step);
            }
            else
            {
                // Find returns the first node holding mLastInserted. If neither node is found, the
                // step is not placed in the list, but it still becomes mLastInserted.
                LinkedListNode<IWizardPage> internalStep = mLastInserted != null ? mStepList.Find(mLastInserted) : FindCurrentNode();
                if (internalStep != null)
                    mStepList.AddAfter(internalStep, step);
            }
            mLastInserted = step;
        }

        public void InsertAfter(IWizardPage currentStep, IWizardPage step)
        {
            // Uses the first occurrence of currentStep. Unlike AddStep, it neither initializes the
            // page nor updates mLastInserted.
            LinkedListNode<IWizardPage> internalStep = mStepList.Find(currentStep);
            if (internalStep != null)
                mStepList.AddAfter(internalStep, step);
        }

        public bool CanBack()
        {
            // CurrentStep must not be null here.
            if (CurrentStep.WizardPageType == PageType.Transitionary || 
                CurrentStep.WizardPageType == PageType.TransitionaryOnetime || 
                CurrentStep.WizardPageType == PageType.Remove || 
                CurrentStep.WizardPageType == PageType.Install)
                return false;

            // find previous page that is not Transitionary
            LinkedListNode<IWizardPage> node = FindCurrentNode();
            node = node?.Previous;
            // Example: with Options, Progress (Transitionary), Summary and Summary current,
            // Progress is skipped and Options allows the move back.
            while (node != null && (node.Value.WizardPageType == PageType.Transitionary || node.Value.WizardPageType == PageType.TransitionaryOnetime))
                node = node.Previous;

            if (node?.Value != null && 
                node.Value.WizardPageType != PageType.Transitionary && 
                node.Value.WizardPageType != PageType.TransitionaryOnetime &&
                node.Value.WizardPageType != PageType.Install &&
                node.Value.WizardPageType != PageType.Remove)
                return true;
            else
                return false;
        }

        public void Back()
        {
            if (CanBack() && CurrentStep.OnMoveBack())
            {
                LinkedListNode<IWizardPage> node = FindCurrentNode()?.Previous;
                // History entries for transitional pages are discarded, so Back never re-enters a
                // progress-like page.
                CurrentStep = StepHistory.Pop();
                
                // remove all Transitionary and TransitionaryOnetime pages from the history
                while (CurrentStep != null && (CurrentStep.WizardPageType == PageType.Transitionary || CurrentStep.WizardPageType == PageType.TransitionaryOnetime))
                    CurrentStep = StepHistory.Pop();

                // the node of the page returned to, the nearest one before the page left
                while (node != null && node.Value != CurrentStep)
                    node = node.Previous;
                mCurrentNode = node;

                // CurrentStep has already changed even when OnEntering declines, but StepChanged
                // is not raised then.
                if (CurrentStep != null && CurrentStep.OnEntering())
                    OnStepChanged();
            }
        }

        public bool IsNextInstallPage()
        {
            LinkedListNode<IWizardPage> node = FindCurrentNode()?.Next;
            if (node == null)
                return false;

            // Looks only at the page right after the current one.
            return node.Value?.WizardPageType == PageType.Install;
        }

        public bool IsNextRemovePage()
        {
            LinkedListNode<IWizardPage> node = FindCurrentNode()?.Next;
            if (node == null)
                return false;

            return node.Value?.WizardPageType == PageType.Remove;
        }

        public bool CanNext()
        {
            return FindCurrentNode()?.Next?.Value != null;
        }

        public void Next()
        {
            if (CurrentStep == null)
            {
                // The first call needs a non-empty list; mCurrentNode stays unset, so the first
                // node holding the page is found by search.
                CurrentStep = mStepList.First.Value; // use the first element
                if (CurrentStep.OnEntering())
                    OnStepChanged();
            }
            else if (CurrentStep.OnMoveNext())
            {
                // The page is pushed even when no next node exists; in that case it stays current.
                StepHistory.Push(CurrentStep);
                LinkedListNode<IWizardPage> node = FindCurrentNode();
                node = node?.Next;
                if (node != null)
                {
                    mCurrentNode = node;
                    CurrentStep = node.Value; // use the actual element
                    if (CurrentStep.OnEntering())
                        OnStepChanged();
                }
            }
        }

        public void PageLoaded()
        {
            if (ExternalLoadedEvent)
            {
                CurrentStep.OnPageLoaded();
            }
        }

        public bool CanCancel()
        {
            // With no current page, closing is always allowed.
            return CurrentStep == null || CurrentStep.CanClose();
        }

        public bool Cancel()
        {
            // The page can veto cancelling; then the MSI connection is left open.
            if (CurrentStep != null && !CurrentStep.OnCancel())
                return false;

            Close();
            return true;
        }

        public void Close()
        {
            // Closes all MSI handles before disposing the shared instance.
            MsiConnection.Instance.CloseAll();
            MsiConnection.Instance.Dispose();
        }

        public bool Finish()
        {
            if (CurrentStep.OnFinish())
            {
                // Unlike Close, this leaves the shared MSI connection undisposed.
                MsiConnection.Instance.CloseAll();
                return true;
            }

            return false;
        }

        public void InitializeLifecycleAction(string type)
        {
            LifecycleAction(type, null);
        }

        public void LifecycleAction(string type, object argument)
        {
            // Pending pages are cleared first, so pages the product adds through AddStep land
            // right after the current page.
            ClearPendingSteps();
            ProductInformation.LifecycleAction(type, argument, this);
        }

        public void SetVariable<T>(string key, T value)
        {
            if (mOptionsDictionary.ContainsKey(key))
                mOptionsDictionary[key] = value;
            else
                mOptionsDictionary.Add(key, value);
        }

        public T GetVariable<T>(string key)
        {
            if (mOptionsDictionary.ContainsKey(key))
                return (T)mOptionsDictionary[key];
            return default(T);
        }
        #region Private Helpers

        private LinkedListNode<IWizardPage> FindCurrentNode()
        {
            // The cached node counts only while it is still in this list and holds the current
            // page; a removed node has a null List. Otherwise Find returns the first occurrence.
            return mCurrentNode?.List == mStepList && mCurrentNode.Value == CurrentStep ? mCurrentNode : mStepList.Find(CurrentStep);
        }

        private void InitializeStep(IWizardPage step)
        {
            step.ProductBaseName = ProductInformation.ProductBaseName;
            step.ProductName = ProductInformation.ProductName;
            // PlatformText adds the MSI platform when it differs from the OS.
            step.ProductFullName = ProductInformation.ProductFullName + PlatformText;
            step.ProductVersion = ProductInformation.Version;
            step.Wizard = this;
        }

        private void OnStepChanged()
        {
            // Order is fixed: listeners are told first, then OnEntered, then OnPageLoaded unless
            // an external loaded event is used.
            StepChanged?.Invoke(this, new StepChangedEventArgs(CurrentStep));
            CurrentStep.OnEntered();
            if (!ExternalLoadedEvent)
            {
                CurrentStep.OnPageLoaded();
            }
        }
        #endregion
    }

    public class StepChangedEventArgs
    {
        /// <summary>
        /// The constructor is internal, so only this assembly creates these arguments.
        /// </summary>
        internal StepChangedEventArgs(IWizardPage page)
        {
            CurrentPage = page;
        }

        public IWizardPage CurrentPage { get; }
    }

    public class WizardChangeStepEventArgs : EventArgs
    {
        public bool? Continue { get; set; }

        public PageEventType Type { get; set; }
    }
}
