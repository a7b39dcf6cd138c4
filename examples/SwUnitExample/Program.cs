using System;
using Microsoft.Win32;
using SoftwareUnitInstaller;

namespace SwUnitExample
{
    /// <summary>
    /// Installs a software unit folder into a software service's storage, prints the system
    /// software sets with their units, and removes the unit again.
    /// Usage: SwUnitExample.exe UNITFOLDER STORAGE [SET]
    /// </summary>
    internal static class Program
    {
        private const string cServiceName = "ExampleService";

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: SwUnitExample.exe UNITFOLDER STORAGE [SET]");
                return 1;
            }

            // The software service's setup writes this value; here the example does.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                .CreateSubKey(@"Software\Talteto Automation\EVVARIO\" + cServiceName))
            {
                key.SetValue("Storage", args[1]);
            }

            Installer.SoftwareServiceName = cServiceName;
            Installer.InstallSourcePath = args[0];
            Installer.SystemVersion = args.Length > 2 ? args[2] : "";
            Installer.SystemVersionBase = "";

            var result = Installer.InstallSwUnit();
            Console.WriteLine("Install: {0} {1}", result, Installer.GetLastErrorInfo());
            if (result != Installer.TResult.eResultOk)
            {
                return 2;
            }
            PrintSets();

            Installer.GetSwUnitVersionInfo(args[0], out var identifier, out var version, out _, out var platform);
            var path = Installer.GetSwUnitInstallPath(identifier, version, platform);
            result = Installer.UninstallSwUnit(identifier, version, platform, Installer.SystemVersion, "", path);
            Console.WriteLine("Uninstall: {0} {1}", result, Installer.GetLastErrorInfo());
            PrintSets();
            return result == Installer.TResult.eResultOk ? 0 : 3;
        }

        private static void PrintSets()
        {
            foreach (var set in Installer.GetAvailableSystemVersions())
            {
                Console.WriteLine("  {0}", set);
                foreach (var unit in Installer.GetSystemVersionSwUnits(set))
                {
                    Console.WriteLine("    {0}: {1} {2} {3} {4}", unit.dirName, unit.type, unit.identifier, unit.version, unit.platform);
                }
            }
        }
    }
}
