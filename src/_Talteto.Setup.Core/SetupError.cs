/*
 * Numeric setup result codes: Success is zero, failures count upward from 4096, and a restart
 * request is 3010.
 */
namespace _Talteto.Setup.Core
{
    public enum SetupError {
        Success = 0,
        NoProductAssemblyFound = 4096,
        ErrorReadingCommandLine = 4097,
        ErrorWritingProductInfo = 4098,
        InitialisationError = 4099,
        InstallationError = 4100,
        SilentInstallationError = 4101,
        DowngradeError = 4102,
        WrongTargetPlatform = 4103,
        RestartRequiered = 3010
    };
}
