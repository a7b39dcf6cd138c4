/*
 * Puts back, by reflection, the private static fields of the parser, the Installer and the logger.
 * SetStatic looks up a non-public static field by name, so if a field is renamed GetField returns
 * null and SetValue throws NullReferenceException.
 */
using System.Reflection;
using _Talteto.Setup.Core;
using SoftwareUnitInstaller;

namespace Setup.Tests
{
    /// <summary>
    /// Puts back the process-wide state that the setup keeps in static fields, so no test depends
    /// on the ones before it.
    /// </summary>
    internal static class TestState
    {
        public static void ResetCommandLine()
        {
            CommandLineParser.MSIOptions.Clear();
            CommandLineParser.SetupOptions.Clear();
            CommandLineParser.SharpSetupArguments.Clear();
        }

        public static void ResetInstaller()
        {
            SetStatic(typeof(Installer), "sRegistryRead", false);
            SetStatic(typeof(Installer), "sSwUnitMainDirFileFilterList", null);
            SetStatic(typeof(Installer), "sLastErrorInfo", string.Empty);
            // The service info is replaced with a new default instance of the field's own type, so
            // this code doesn't need to name that type.
            var info = typeof(Installer).GetField("sSoftwareServiceInfo", BindingFlags.NonPublic | BindingFlags.Static);
            info.SetValue(null, System.Activator.CreateInstance(info.FieldType));
            SetStatic(typeof(SoftwareUnitSetupCommonActions.Util.Logger), "sLogFile", string.Empty);
        }

        public static void SetStatic(System.Type type, string name, object value)
        {
            type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }
    }
}
