using Microsoft.Deployment.WindowsInstaller;

namespace SoftwareUnitSetupCommonActions
{
    public static class MsiManipulator
    {
        /// <summary>
        /// Writes the product's identity and the software unit's values into the package: the
        /// package code into the summary information, everything else into the Property table.
        /// </summary>
        public static void Patch(string msiFile, long swUnitSize, string productName, string manufacturer,
            string packageCode, string productCode, string upgradeCode,
            string swUnitName, string swUnitVersion, string swUnitPlatform, string swUnitFullVersion)
        {
            using (var database = new Database(msiFile, DatabaseOpenMode.Transact))
            {
                SetProperty(database, "ProductName", productName);
                SetProperty(database, "Manufacturer", manufacturer);
                SetProperty(database, "ProductCode", productCode);
                SetProperty(database, "UpgradeCode", upgradeCode);
                SetProperty(database, "SWUNITNAME", swUnitName);
                SetProperty(database, "SWUNITVERSION", swUnitVersion);
                SetProperty(database, "SWUNITPLATFORM", swUnitPlatform);
                SetProperty(database, "SWUNITFULLVERSION", swUnitFullVersion);
                SetProperty(database, "SWUNITSIZE", swUnitSize.ToString());
                database.SummaryInfo.RevisionNumber = packageCode;
                database.SummaryInfo.Persist();
                database.Commit();
            }
        }

        private static void SetProperty(Database database, string name, string value)
        {
            database.Execute("DELETE FROM `Property` WHERE `Property` = ?", name);
            database.Execute("INSERT INTO `Property` (`Property`, `Value`) VALUES (?, ?)", name, value);
        }
    }
}
