/*
 * Answers two questions for the setup. The first is whether the command line asked for a silent
 * install, read from CommandLineParser.SetupOptions. The second is which processor platform an MSI
 * package targets, read from the package's summary information.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;

namespace _Talteto.Setup.Core
{
    public static class Helper
    {
        public static bool IsRestartRequiered { get; set; }
        /// <summary>
        /// Only a SILENT entry equal to TRUE counts, and that entry exists only after a
        /// CommandLineParser has run.
        /// </summary>
        public static bool IsSilentInstallation()
        {
            if (CommandLineParser.SetupOptions.TryGetValue("SILENT", out var silent)
                         && silent.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns unknown for a missing file or for any error while opening or reading the
        /// package, and x86 when the package opens but names no recognised platform.
        /// </summary>
        public static Platform GetTargetPlatform(string msiFile)
        {
            var platform = Platform.unknown;
            if (!System.IO.File.Exists(msiFile)) return platform;
            try
            {
                using (var database = new Database(msiFile, DatabaseOpenMode.ReadOnly))
                {
                    platform = Platform.x86;
                    if (string.IsNullOrWhiteSpace(database.SummaryInfo.Template))
                        return platform;
                    // The Template field has a form like "x64;1033". Only the text before the
                    // first ';' is compared, so that example yields x64 and "Intel;1033" falls to
                    // x86.
                    var templateFields = database.SummaryInfo.Template.Split(';');
                    if (templateFields.Length <= 0) return platform;
                    switch (templateFields[0].ToLowerInvariant().Trim())
                    {
                        case "x64":
                        case "intel64":
                            platform = Platform.x64;
                            break;
                        case "arm":
                            platform = Platform.arm;
                            break;
                        default:
                            platform = Platform.x86;
                            break;
                    }
                }
            }
            catch (Exception)
            {
                platform = Platform.unknown;
            }
            return platform;
        }

        public enum Platform
        {
            x86 = 1,
            x64 = 2,
            arm = 3,
            unknown = -1
        }
    }
}
