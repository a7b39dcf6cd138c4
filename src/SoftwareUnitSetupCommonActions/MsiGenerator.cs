using System;
using System.Security.Cryptography;
using System.Text;

namespace SoftwareUnitSetupCommonActions
{
    /// <summary>
    /// Codes derived from a name alone: equal names give equal codes, and each kind of code differs.
    /// </summary>
    public static class MsiGenerator
    {
        public static string GenerateProductCode(string name)
        {
            return GenerateCode("ProductCode", name);
        }

        public static string GeneratePackageCode(string name)
        {
            return GenerateCode("PackageCode", name);
        }

        public static string GenerateUpgradeCode(string name)
        {
            return GenerateCode("UpgradeCode", name);
        }

        /// <summary>
        /// A braced, upper-case GUID from the MD5 hash of kind and name.
        /// </summary>
        private static string GenerateCode(string kind, string name)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(kind + "\n" + name));
                return new Guid(hash).ToString("B").ToUpperInvariant();
            }
        }
    }
}
