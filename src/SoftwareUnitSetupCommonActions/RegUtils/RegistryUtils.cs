using System.Collections.Generic;
using Microsoft.Win32;

namespace SoftwareUnitSetupCommonActions.RegUtils
{
    /// <summary>
    /// Keys without a root are read below HKEY_LOCAL_MACHINE through the 32-bit view, where the
    /// setup's software keys live.
    /// </summary>
    public static class RegistryUtils
    {
        public static void SetRegistryDword(RegistryKey root, string key, string name, int value)
        {
            using (var subKey = root.CreateSubKey(key))
            {
                subKey.SetValue(name, value, RegistryValueKind.DWord);
            }
        }

        public static string[] GetSubKeyNames(string key)
        {
            using (var subKey = RegistryNative.OpenKey(RegistryNative.ROOT_KEY.HKEY_LOCAL_MACHINE, key))
            {
                return subKey?.GetSubKeyNames() ?? new string[0];
            }
        }

        /// <summary>
        /// "" where the key or the value is absent.
        /// </summary>
        public static string GetRegistryString(string key, string name)
        {
            return RegistryNative.ReadString(RegistryNative.ROOT_KEY.HKEY_LOCAL_MACHINE, key, name);
        }

        /// <summary>
        /// The name under HKEY_LOCAL_MACHINE of a key below Software, e.g.
        /// "Software\Talteto Automation\EVVARIO\InstalledProducts" for
        /// HKEY_LOCAL_MACHINE\SOFTWARE\Talteto Automation\EVVARIO\InstalledProducts. RegistryNative
        /// reads it through the 32-bit view, so the name stays as it is.
        /// </summary>
        public static string GetSoftwareRegistryKeyName(string key)
        {
            return key;
        }
    }

    public static class RegistryNative
    {
        public enum ROOT_KEY
        {
            HKEY_LOCAL_MACHINE
        }

        internal static RegistryKey OpenKey(ROOT_KEY root, string key)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                return baseKey.OpenSubKey(key);
            }
        }

        /// <summary>
        /// The names of the key's subkeys; none where the key is absent.
        /// </summary>
        public static IEnumerable<string> EnumKeys(ROOT_KEY root, string key)
        {
            using (var subKey = OpenKey(root, key))
            {
                return subKey?.GetSubKeyNames() ?? new string[0];
            }
        }

        /// <summary>
        /// "" where the key or the value is absent.
        /// </summary>
        public static string ReadString(ROOT_KEY root, string key, string name)
        {
            using (var subKey = OpenKey(root, key))
            {
                return subKey?.GetValue(name) as string ?? string.Empty;
            }
        }
    }
}
