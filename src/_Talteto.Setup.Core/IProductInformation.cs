using System;
using System.Collections.Generic;

using SharpSetup.Base;

namespace _Talteto.Setup.Core
{
    /// <summary>
    /// Interface that needs to be implemented by every product
    /// </summary>
    public interface IProductInformation
    {
         /// <summary>
         /// Each name and Version is copied into every page when it is added.
         /// </summary>
         string ProductBaseName { get; }

         string ProductName { get; }

         /// <summary>
         /// The wizard appends the platform suffix to this name.
         /// </summary>
         string ProductFullName { get; }

         string Company { get; }

         string Version { get; }

         /// <summary>
         /// If empty or missing, no platform suffix is ever added.
         /// </summary>
         string MSIFile { get; }

        /// <summary>
        /// is called by App.cs after the backgroud thread is created
        /// </summary>
        void LifecycleAction(string type, object argument, Wizard wizard);
    }

    /// <summary>
    /// Each interface extends the previous one. An IProductInformation3 implementation therefore
    /// meets all three contracts.
    /// </summary>
    public interface IProductInformation2 : IProductInformation
    {
        /// <summary>
        /// User specific product informations as key value pairs
        /// returns an empty dictionary if no custom product informations are available
        /// </summary>
        Dictionary<string, string> CustomProductInfo { get; }

        /// <summary>
        /// May be used to e.g. delete old setups that are incompatible for the Update.
        /// This method is called after the update setup was found and its context has
        /// been initialized.
        /// This method is called by App.cs after the setup wizard. October 2015
        /// </summary>
        void PrepareSetup();

        /// <summary>
        /// This method is called PRIOR to the Installationprocess in (FINISHED,FINISHED_REBOOT,FINISHED_REBOOT_ASKED) 
        /// State. This MSIConnection is detached to every other Setup/MSI.After the Processing is done , it is recommended to 
        /// create the new MSI Connection again, like this :
        /// MsiConnection.Instance = new MsiConnection();
        /// MsiConnection.Instance.InitializeProductWithUI(null, UIMessages.None);
        /// </summary>
        void PreInstallation(InstallationMode mode);

        /// <summary>
        /// This Method is called AFTER the Installationprocess (FINISHED,FINISHED_REBOOT,FINISHED_REBOOT_ASKED).
        /// It creates a new MSIConnection, doesn`t matter, if it was deteched/stopped in PreInstallation.
        /// After the Processing is done , it is recommended to create the new MSI Connection again with the
        /// following lines :
        /// MsiConnection.Instance = new MsiConnection();
        /// MsiConnection.Instance.InitializeProductWithUI(null, UIMessages.None);
        /// </summary>
        void PostInstallation(InstallationMode mode);
    }

    /// <summary>
    /// The check returns an int so it can carry SetupError values. Success is 0.
    /// </summary>
    public interface IProductInformation3 : IProductInformation2
    {
        /// <summary>
        /// May be used to check the Silent install requirements and may return something other than SetupError.Success.
        /// </summary>
        /// <param name="mode"></param>
        /// <returns>SetupError</returns>
        int CheckSilentRequirements(InstallationMode mode);
    }
}
