using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace _Talteto.Setup.Core
{
    /// <summary>
    /// interface, that all steps/pages in the wizard must implement
    /// </summary>
    public interface IWizardPage
    {
        /// <summary>
        /// A false return from OnMoveBack, OnMoveNext, OnCancel or OnFinish vetoes that action.
        /// From OnEntering, it suppresses StepChanged.
        /// </summary>
        Boolean OnMoveBack();

        Boolean OnMoveNext();

        Boolean OnEntering();

        Boolean CanClose();

        Boolean OnCancel();

        Boolean OnFinish();

        Boolean OnEntered();

        bool OnPageLoaded();

        string ProductBaseName { set; }

        string ProductName { set; }

        string ProductFullName { set; }

        string ProductVersion { set; }

        string Title { get; }

        string Description { get; }

        Wizard Wizard { set; }

        PageType WizardPageType { get; }

        bool IsPageComplete { get; }
    }

    public enum PageType
    {
        None,                   // standard
        Last,                   // show as last page but only once
        /// <summary>
        /// Back skips transitional pages. Transitional, Install and Remove pages all block going
        /// back.
        /// </summary>
        Transitionary,          // is for e.g. installationpage, can be added multiple times
        TransitionaryOnetime,   // is for e.g. installationpage, can be added once
        Install,
        Remove,
        Total,
        Error,
        ErrorCancel,
        ErrorFinish,
        Finished
    };
}
