using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using _Talteto.Setup.Core;

namespace _Talteto.Setup.Controls.Pages
{
    /// <summary>
    /// Interaction logic for CheckRequirementsPage.xaml
    /// </summary>
    public partial class CheckRequirementsPage : WizardPage
    {
        public CheckRequirementsPage() : base()
        {
            InitializeComponent();
            WizardPageType = PageType.Transitionary;
        }

        private void WizardPage_Loaded(object sender, WizardChangeStepEventArgs e)
        {
            CheckRequirements();
        }


        /// <summary>
        /// Finds every loaded type that implements IRequirement and can be created with a public
        /// parameterless constructor, creates it and runs its check on a worker thread. Of an
        /// assembly with types that fail to load, the loaded ones are searched. The requirement
        /// page is inserted only when at least one check fails. It then receives every requirement
        /// found, passing ones included.
        /// </summary>
        private void CheckRequirements()
        {
            List<IRequirement> requirementClasses = new List<IRequirement>();
            bool addPage = false;
            BackgroundWorker checkRequirementWorker = new BackgroundWorker();
            checkRequirementWorker.DoWork += (object o, DoWorkEventArgs e2) =>
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try
                    {
                        types = asm.GetTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        types = ex.Types;
                    }
                    foreach (Type type in types)
                    {
                        if (type != null && !type.IsAbstract && (type.IsValueType || type.GetConstructor(Type.EmptyTypes) != null)
                            && type.GetInterface("IRequirement") != null)
                        {
                            IRequirement requirement = Activator.CreateInstance(type) as IRequirement;
                            if (requirement != null)
                            {
                                requirementClasses.Add(requirement);
                                if (!requirement.CheckRequirement())
                                {
                                    addPage = true;
                                }
                            }
                        }
                    }
                }
            };
            // This is raised on the thread that started the worker, so the wizard is changed from
            // the UI thread. SyncNext runs whether or not a page was added.
            checkRequirementWorker.RunWorkerCompleted += (object o, RunWorkerCompletedEventArgs e2) =>
            {
                if (addPage == true)
                {
                    Wizard.InsertAfter(this, new RequirementPage(requirementClasses));
                }
                SyncNext();
            };
            checkRequirementWorker.RunWorkerAsync();
        }

    }
}
