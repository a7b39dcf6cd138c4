using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using _Talteto.Setup.Core;

namespace _Talteto.Setup.Controls
{
    /// <summary>
    /// Implementation of a normal <see cref="System.Windows.Controls.Page" /> that
    /// runs in a <see cref="Wizard" />
    /// </summary>
    public class WizardPage : Page, IWizardPage
    {
        /// <summary>
        /// Gives a parameterless lambda a concrete delegate type so it can be handed to
        /// Dispatcher.Invoke.
        /// </summary>
        protected delegate void ArgumentLessInvoke();

        #region dependency properties

        public static readonly DependencyProperty ProductBaseNameProperty =	// Name of product WITHOUT version#
            DependencyProperty.Register(
                "ProductBaseName",
                typeof(string),
                typeof(WizardPage),
                new UIPropertyMetadata(null)
                );

        public static readonly DependencyProperty ProductNameProperty =		// Name of product WITH version#
            DependencyProperty.Register(
                "ProductName",
                typeof(string),
                typeof(WizardPage),
                new UIPropertyMetadata(null)
                );

        public static readonly DependencyProperty ProductFullNameProperty = // Name of product with version and release
            DependencyProperty.Register(
                "ProductFullName",
                typeof(string),
                typeof(WizardPage),
                new UIPropertyMetadata(null)
                );

        public static readonly DependencyProperty ProductVersionProperty = // e.g. "V2.1" 
            DependencyProperty.Register(
                "ProductVersion",
                typeof(string),
                typeof(WizardPage),
                new UIPropertyMetadata(null)
                );
        

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register(
                "Description",
                typeof(string),
                typeof(WizardPage),
                new UIPropertyMetadata(null)
            );

        /// <summary>
        /// Defaults to true, so a page leaves Next enabled unless it sets this to false.
        /// </summary>
        public static readonly DependencyProperty IsPageCompleteProperty =
            DependencyProperty.Register(
                "IsPageComplete",
                typeof(bool),
                typeof(WizardPage),
                new UIPropertyMetadata(true)
            );
        #endregion

        /// <summary>
        /// Static initialize only: Links the DefaultStyleKeyProperty to the WizardPage type
        /// </summary>
        static WizardPage()
        {
            // Makes the style keyed by typeof(WizardPage) the default for this control, the same
            // key the constructor looks up.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof (WizardPage),
                new FrameworkPropertyMetadata(typeof (WizardPage))
                );
        }

        /// <summary>
        /// Builds the unique key list for the events
        /// </summary>
        private readonly Dictionary<PageEventType, object> mObjects = new Dictionary<PageEventType, object>();
        /// <summary>
        /// Event list where all events are stored
        /// </summary>
        private EventHandlerList mEvents;

        /// <summary>
        /// Constructor. Initializes the event key list from the <see cref="PageEventType"/>
        /// enum type and loads the default style
        /// </summary>
        public WizardPage()
        {
            // Each event gets its own new object as key. EventHandlerList compares keys by
            // reference, so distinct instances keep the handler lists apart. Every enum value is
            // filled here, so the accessors' lookups by PageEventType cannot miss.
            foreach (var type in Enum.GetValues(typeof(PageEventType)))
            {
                mObjects[(PageEventType)type] = new object();
            }
            // FindResource throws when no resource has this key. If one exists but is not a Style,
            // the as-cast leaves Style null.
            Style = FindResource(typeof(WizardPage)) as Style;
        }

        public string ProductBaseName
        {
            get { return (string)GetValue(ProductBaseNameProperty); }
            set { SetValue(ProductBaseNameProperty, value); }
        }

        public string ProductName
        {
            get { return (string)GetValue(ProductNameProperty); }
            set { SetValue(ProductNameProperty, value); }
        }


        public string ProductFullName
        {
            get { return (string)GetValue(ProductFullNameProperty); }
            set { SetValue(ProductFullNameProperty, value); }
        }

        public string ProductVersion
        {
            get { return (string)GetValue(ProductVersionProperty); }
            set { SetValue(ProductVersionProperty, value); }
        }


        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        #region events

        /// <summary>
        /// Gets or sets the wizard page type
        /// </summary>
        public PageType WizardPageType { get; set; }

        /// <summary>
        /// Gets a reference to the <see cref="Wizard" /> of which the page is a part
        /// </summary>
        public Core.Wizard Wizard { get; set; }

        /// <summary>
        /// Gets the event list where all events are stored
        /// </summary>
        protected EventHandlerList Events
        {
            get
            {
                // Created on first use, so a page with no subscribers never allocates the list.
                return mEvents ?? (mEvents = new EventHandlerList());
            }
        }

        /// <summary>
        /// Cancel event that is executed after OnCancel() is called
        /// </summary>
        public event EventHandler<WizardChangeStepEventArgs> Cancel
        {
            add => Events.AddHandler(mObjects[PageEventType.Cancel], value);
            remove => Events.RemoveHandler(mObjects[PageEventType.Cancel], value);
        }

        /// <summary>
        /// Entered event that is executed after OnEntered() is called
        /// </summary>
        public event EventHandler<WizardChangeStepEventArgs> Entered
        {
            add => Events.AddHandler(mObjects[PageEventType.Entered], value);
            remove => Events.RemoveHandler(mObjects[PageEventType.Entered], value);
        }

        /// <summary>
        /// Entering event that is executed after OnEntering() is called
        /// </summary>
        public event EventHandler<WizardChangeStepEventArgs> Entering
        {
            add => Events.AddHandler(mObjects[PageEventType.Entering], value);
            remove => Events.RemoveHandler(mObjects[PageEventType.Entering], value);
        }

        /// <summary>
        /// Finish event that is executed after OnFinish() is called
        /// </summary>
        public event EventHandler<WizardChangeStepEventArgs> Finish
        {
            add => Events.AddHandler(mObjects[PageEventType.Finish], value);
            remove => Events.RemoveHandler(mObjects[PageEventType.Finish], value);
        }

        /// <summary>
        /// MoveNext event that is executed after OnMoveNext() is called
        /// </summary>
        public event EventHandler<WizardChangeStepEventArgs> MoveNext
        {
            add => Events.AddHandler(mObjects[PageEventType.MoveNext], value);
            remove => Events.RemoveHandler(mObjects[PageEventType.MoveNext], value);
        }

        /// <summary>
        /// MoveBack event that is executed after OnMoveBack() is called
        /// </summary>
        public event EventHandler<WizardChangeStepEventArgs> MoveBack
        {
            add => Events.AddHandler(mObjects[PageEventType.MoveBack], value);
            remove => Events.RemoveHandler(mObjects[PageEventType.MoveBack], value);
        }

        /// <summary>
        /// PageLoaded event that is executed after OnPageLoaded() is called
        /// </summary>
        public event EventHandler<WizardChangeStepEventArgs> PageLoaded
        {
            // Named PageLoaded because FrameworkElement already has a Loaded event. It is stored
            // under PageEventType.PageLoaded.
            add => Events.AddHandler(mObjects[PageEventType.PageLoaded], value);
            remove => Events.RemoveHandler(mObjects[PageEventType.PageLoaded], value);
        }

        /// <summary>
        /// Checks weather or not the page can be closed
        /// </summary>
        /// <returns><see langword="true" /> if the wizard can exit, otherwise, <see langword="false" /></returns>
        public virtual bool CanClose()
        {
            // The base page never blocks closing; derived pages override this to veto it.
            return true;
        }

        /// <summary>
        /// Gets or sets a value describing weather the current page is completed.
        /// If <see langword="false" />, <b>Next</b> is turned off on the wizard.
        /// </summary>
        public virtual bool IsPageComplete
        {
            get => (bool)GetValue(IsPageCompleteProperty);
            set => SetValue(IsPageCompleteProperty, value);
        }


        /// <summary>
        /// Raises one of the PageEventType events
        /// </summary>
        /// <param name="PageEventType">Event associated with one of the child classes</param>
        /// <returns><see langword="true" /> or <see langword="false" /></returns>
        protected bool? OnRaiseEvent(PageEventType PageEventType)
        {
            // One args object goes to every subscriber. With several handlers, the last one to set
            // Continue decides the result.
            WizardChangeStepEventArgs e = new WizardChangeStepEventArgs
            {
                Type = PageEventType
            };
            // The list returns null for a key with no handlers, so the cast gives null instead of
            // throwing when nobody subscribed.
            EventHandler<WizardChangeStepEventArgs> handler =
                (EventHandler<WizardChangeStepEventArgs>)Events[mObjects[PageEventType]];
            if (handler != null)
                handler(this, e);
            // Continue stays null when no handler is attached or none sets it, and the caller
            // decides what null means.
            return e.Continue;
        }

        /// <summary>
        /// Function that is called when <b>Cancel</b> is clicked on a wizard
        /// </summary>
        /// <returns><see langword="true" /> if successful, otherwise, false to cancel the execution</returns>
        public virtual bool OnCancel()
        {
            var res = OnRaiseEvent(PageEventType.Cancel);
            // A null result counts as consent, so a page with no subscribers, or with handlers
            // that leave Continue unset, lets the step go ahead. Only an explicit false stops it.
            // The On* methods below follow the same rule.
            return !res.HasValue || res.Value;
        }

        /// <summary>
        /// Function called when the current page in the wizard changes
        /// </summary>
        /// <returns><see langword="true" /> if successful, otherwise, false to cancel the execution</returns>
        public virtual bool OnEntering()
        {
            var res = OnRaiseEvent(PageEventType.Entering);
            return !res.HasValue || res.Value;
        }

        /// <summary>
        /// Function called when <b>Finish</b> is clicked on a wizard
        /// </summary>
        /// <returns><see langword="true" /> if successful, otherwise, false to cancel the execution</returns>
        public virtual bool OnFinish()
        {
            var res = OnRaiseEvent(PageEventType.Finish);
            return !res.HasValue || res.Value;
        }

        /// <summary>
        /// Function called when <b>Back</b> is clicked on a wizard
        /// </summary>
        /// <returns><see langword="true" /> if successful, otherwise, false to cancel the execution</returns>
        public virtual bool OnMoveBack()
        {
            var res = OnRaiseEvent(PageEventType.MoveBack);
            return !res.HasValue || res.Value;
        }

        /// <summary>
        /// Function called when <b>Next</b> is clicked on a wizard
        /// </summary>
        /// <returns><see langword="true" /> if successful, otherwise, false to cancel the execution</returns>
        public virtual bool OnMoveNext()
        {
            var res = OnRaiseEvent(PageEventType.MoveNext);
            return !res.HasValue || res.Value;
        }

        /// <summary>
        /// Function called after <see cref="OnEntering">OnEntering()</see> on the target page
        /// </summary>
        /// <returns><see langword="true" /> if successful, otherwise, false to cancel the execution</returns>
        public virtual bool OnEntered()
        {
            var res = OnRaiseEvent(PageEventType.Entered);
            return !res.HasValue || res.Value;
        }

        /// <summary>
        /// Function called just after a page is loaded into a wizard
        /// </summary>
        /// <returns><see langword="true" /> if successful, otherwise, false to cancel the execution</returns>
        public virtual bool OnPageLoaded()
        {
            var res = OnRaiseEvent(PageEventType.PageLoaded);
            return !res.HasValue || res.Value;
        }

        /// <summary>
        /// Calls the <see cref="Core.Wizard.Next"/> function in the context of the Main
        /// </summary>
        protected void SyncNext()
        {
            // On the dispatcher thread the call runs directly. From any other thread,
            // Dispatcher.Invoke marshals it and blocks until Next returns. In both cases Wizard
            // must already be assigned.
            if (Dispatcher.CheckAccess())
            {
                Wizard.Next();
                return;
            }
            // ReSharper disable once PossibleNullReferenceException
            // ReSharper disable once ObjectCreationAsStatement
            Dispatcher.Invoke(new ArgumentLessInvoke(() => Wizard.Next()));
        }

        /// <summary>
        /// Calls the <see cref="Core.Wizard.Back"/> function in the context of the Main
        /// </summary>
        protected void SyncBack()
        {
            // Same threading rule as SyncNext, applied to Back.
            if (Dispatcher.CheckAccess())
            {
                Wizard.Back();
                return;
            }
            // ReSharper disable once PossibleNullReferenceException
            // ReSharper disable once ObjectCreationAsStatement
            Dispatcher.Invoke(new ArgumentLessInvoke(() => Wizard.Back()));
        }

        /// <summary>
        /// Explicit implementation so IWizardPage.Title reads the Page's own Title property.
        /// </summary>
        string IWizardPage.Title => Title;
        #endregion


    }
}
