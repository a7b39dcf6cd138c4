/*
 * Queries and changes Windows services for the setup, and checks whether another Windows Installer
 * run is active. ChangeStartMode edits a service's start type through the Service Control Manager
 * API. GetServiceStartMode reads the start type back through a WMI query. IsMsiExecFree probes the
 * global mutex held during an installer execution. The methods keep no state between calls.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Threading;
// ReSharper disable NotAccessedVariable

namespace _Talteto.Setup.Core
{
    public static class ServiceHelper
    {
        /// <summary>
        /// Passed for every ChangeServiceConfig field that should stay as it is.
        /// </summary>
        private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
        private const uint SERVICE_QUERY_CONFIG = 0x00000001;
        private const uint SERVICE_CHANGE_CONFIG = 0x00000002;
        private const uint SC_MANAGER_ALL_ACCESS = 0x000F003F;
        public const string MSISERVER_SERVICENAME = "msiserver";

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ChangeServiceConfig(IntPtr hService, uint nServiceType, uint nStartType,
            uint nErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId,
            [In] char[] lpDependencies, string lpServiceStartName, string lpPassword, string lpDisplayName);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName,
            uint dwDesiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);

        [DllImport("advapi32.dll")]
        static extern int CloseServiceHandle(IntPtr hSCObject);

        /// <summary>
        /// Opens the Service Control Manager with all access and the service with query and
        /// change-config rights, then changes only the start type. The ServiceStartMode value is
        /// cast directly because its numbers match the native start types; for example, Automatic
        /// is 2 and Disabled is 4. A failure throws ExternalException after closing whichever
        /// handles were opened.
        /// </summary>
        public static void ChangeStartMode(ServiceController svc, ServiceStartMode mode)
        {
            var scManagerHandle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scManagerHandle == IntPtr.Zero)
            {
                throw new ExternalException("Open Service Manager Error");
            }

            var serviceHandle = OpenService(
                scManagerHandle,
                svc.ServiceName,
                SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);

            if (serviceHandle == IntPtr.Zero)
            {
                CloseServiceHandle(scManagerHandle);
                throw new ExternalException("Open Service Error");
            }

            var result = ChangeServiceConfig(
                serviceHandle,
                SERVICE_NO_CHANGE,
                (uint)mode,
                SERVICE_NO_CHANGE,
                null,
                null,
                IntPtr.Zero,
                null,
                null,
                null,
                null);

            if (result == false)
            {
                // The error code is read straight after the failed call and turned into a message;
                // both handles are closed before the exception is thrown.
                int nError = Marshal.GetLastWin32Error();
                var win32Exception =
                    new System.ComponentModel.Win32Exception(nError);
                CloseServiceHandle(serviceHandle);
                CloseServiceHandle(scManagerHandle);
                throw new ExternalException("Could not change service start type: "
                                            + win32Exception.Message);
            }

            CloseServiceHandle(serviceHandle);
            CloseServiceHandle(scManagerHandle);
            
        }

        /// <summary>
        /// Returns null when no service has the name, when its StartMode isn't Auto, Manual or
        /// Disabled (for example Boot or System), or when the query throws. The first matching
        /// instance with a recognised mode decides the result.
        /// </summary>
        public static ServiceStartMode? GetServiceStartMode(string serviceName)
        {
            try
            {
                // Backslashes and single quotes are escaped because the name sits inside a quoted
                // WQL string; for example, a'b becomes a\'b.
                var escapedName = serviceName.Replace("\\", "\\\\").Replace("'", "\\'");
                using (var search = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_Service WHERE Name = '" + escapedName + "'"))
                {
                    foreach (var moService in search.Get())
                    {
                        var mode = moService.GetPropertyValue("StartMode");
                        if (mode != null)
                        {
                            if (mode.ToString() == "Auto")
                            {
                                return ServiceStartMode.Automatic;
                            }
                            else if (mode.ToString() == "Manual")
                            {
                                return ServiceStartMode.Manual;
                            }
                            else if (mode.ToString() == "Disabled")
                            {
                                return ServiceStartMode.Disabled;
                            }
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Waits up to maxWaitTime for the global _MSIExecute mutex, and true means it was obtained
        /// or does not exist. Ownership gained by the wait is released, which needs the modify
        /// right, and the handle closed before returning, so this check does not hold up a later
        /// install.
        /// </summary>
        public static bool IsMsiExecFree(TimeSpan maxWaitTime)
        {
            Mutex mutex = null;
            bool free = false;
            try
            {
                // When no mutex of this name exists, opening throws
                // WaitHandleCannotBeOpenedException, and that counts as free.
                mutex = Mutex.OpenExisting("Global\\_MSIExecute", MutexRights.Synchronize | MutexRights.Modify);
                // A timeout leaves free false and the mutex unowned, so the finally block only
                // disposes it.
                free = mutex.WaitOne(maxWaitTime, false);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                free = true;
            }
            catch (ObjectDisposedException)
            {
                free = true;
            }
            finally
            {
                // Release runs only when the wait succeeded. When opening failed, free is true but
                // mutex is null, so nothing is released.
                if (mutex != null && free)
                    mutex.ReleaseMutex();
                mutex?.Dispose();
            }
            return free;
        }
    }
}
