using System;
using Microsoft.Deployment.WindowsInstaller;
using SoftwareUnitSetupCommonActions.Util;

namespace SoftwareUnitSetupCommonActions
{
    public static class MsiReader
    {
        /// <summary>
        /// The property's value from the package's Property table; "" where the package can't be read.
        /// </summary>
        public static string GetPropertyValue(string msiFile, string property)
        {
            try
            {
                using (var database = new Database(msiFile, DatabaseOpenMode.ReadOnly))
                {
                    return database.ExecutePropertyQuery(property) ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                Logger.Out("Read property {0} from {1} failed: {2}", property, msiFile, ex.Message);
                return string.Empty;
            }
        }
    }
}
