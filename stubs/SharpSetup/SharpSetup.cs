// Stand-in for SharpSetup (SharpSetup.Base), which no registry serves and which drives Windows
// Installer, a host these machines lack. Only the members that the setup calls, written from its
// callers: a session keeps its properties and paths in memory, a package is read through the real
// DTF library (which needs msi.dll), and Install/Uninstall record the product under HKLM
// Software\Microsoft\Windows\CurrentVersion\Uninstall\{code}, where IsProductInstalled looks.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace SharpSetup.Base
{
    public enum InstallationMode
    {
        None,
        Install,
        Uninstall,
        Reinstall,
        Upgrade
    }

    /// <summary>
    /// What the open session found: nothing open, a product that is not installed, or one that is.
    /// </summary>
    public enum MsiInstallationModes
    {
        None,
        NotInstalled,
        Installed
    }

    public class InstallationModeCollection : Collection<InstallationMode>
    {
    }

    public enum InitialActions
    {
        None,
        ApplyTransforms
    }

    public class MsiOpenInfo
    {
        public bool ApplyLocalizationTransform { get; set; }
        public InitialActions InitialActions { get; set; }
    }

    public enum MsiQueryOptions
    {
        None
    }

    public class MsiException : Exception
    {
        public MsiException(string message, int errorCode = 0) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }

    public static class MsiHelper
    {
        public static void Check(uint errorCode)
        {
            if (errorCode != 0)
            {
                throw new MsiException("Windows Installer error " + errorCode, (int)errorCode);
            }
        }
    }

    public class MsiSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport("msi.dll")]
        private static extern uint MsiCloseHandle(IntPtr handle);

        public MsiSafeHandle() : base(true)
        {
        }

        protected override bool ReleaseHandle()
        {
            return MsiCloseHandle(handle) == 0;
        }
    }

    /// <summary>
    /// A package database read through DTF.
    /// </summary>
    public class MsiDatabase : IDisposable
    {
        internal readonly Database mDatabase;

        public MsiDatabase(string msiFile)
        {
            mDatabase = new Database(msiFile, DatabaseOpenMode.ReadOnly);
        }

        public IList<string> ExecuteColumn(string query)
        {
            return mDatabase.ExecuteStringQuery(query);
        }

        public IEnumerable<string[]> Execute(string query, MsiQueryOptions options)
        {
            var rows = new List<string[]>();
            using (var view = mDatabase.OpenView(query))
            {
                view.Execute();
                foreach (var record in view)
                {
                    using (record)
                    {
                        rows.Add(Enumerable.Range(1, record.FieldCount).Select(record.GetString).ToArray());
                    }
                }
            }
            return rows;
        }

        public void Dispose()
        {
            mDatabase.Dispose();
        }
    }

    public class MsiConnection : IDisposable
    {
        private const string cUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string cLocalPackage = "LocalPackage";

        private readonly Dictionary<string, string> mProperties = new Dictionary<string, string>();
        private readonly Dictionary<string, string> mPaths = new Dictionary<string, string>();
        private string mPackage;

        public static MsiConnection Instance { get; } = new MsiConnection();

        /// <summary>
        /// Raised by Install and Uninstall with the percentage done.
        /// </summary>
        public event Action<int> Progress;

        /// <summary>
        /// Raised with the message before a failing Install or Uninstall throws.
        /// </summary>
        public event Action<string> Error;

        public Guid ProductCode { get; private set; }
        public MsiInstallationModes Mode { get; private set; }
        public MsiDatabase Database { get; private set; }
        public bool EnableLogging { get; set; }
        public string LogFile { get; set; }

        public static bool IsProductInstalled(Guid productCode)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(cUninstallKey + productCode.ToString("B").ToUpperInvariant()))
            {
                return key != null;
            }
        }

        public void Open(string msiFile, bool applyLocalizationTransform)
        {
            Open(msiFile, new MsiOpenInfo { ApplyLocalizationTransform = applyLocalizationTransform });
        }

        public void Open(string msiFile, MsiOpenInfo openInfo)
        {
            CloseCurrent();
            Database = new MsiDatabase(msiFile);
            mPackage = Path.GetFullPath(msiFile);
            SetProduct(new Guid(Database.mDatabase.ExecutePropertyQuery("ProductCode")));
        }

        /// <summary>
        /// Opens an installed product through the package that Install recorded for it.
        /// </summary>
        public void Open(Guid productCode, bool applyLocalizationTransform)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(cUninstallKey + productCode.ToString("B").ToUpperInvariant()))
            {
                var package = key?.GetValue(cLocalPackage) as string;
                if (string.IsNullOrEmpty(package))
                {
                    throw new MsiException("Unknown product " + productCode.ToString("B"), 1605);
                }
                Open(package, applyLocalizationTransform);
            }
        }

        public void SaveToFile(string file)
        {
            var lines = new List<string> { mPackage ?? "", ProductCode.ToString("B") };
            lines.AddRange(mProperties.Select(p => "P\t" + p.Key + "\t" + p.Value));
            lines.AddRange(mPaths.Select(p => "D\t" + p.Key + "\t" + p.Value));
            File.WriteAllLines(file, lines);
        }

        public void OpenFromFile(string file)
        {
            var lines = File.ReadAllLines(file);
            if (lines[0].Length > 0)
            {
                Open(lines[0], false);
            }
            else
            {
                CloseCurrent();
                SetProduct(new Guid(lines[1]));
            }
            foreach (var fields in lines.Skip(2).Select(line => line.Split(new[] { '\t' }, 3)))
            {
                (fields[0] == "P" ? mProperties : mPaths)[fields[1]] = fields[2];
            }
        }

        public void CloseCurrent()
        {
            Database?.Dispose();
            Database = null;
            mPackage = null;
            ProductCode = Guid.Empty;
            Mode = MsiInstallationModes.None;
            mProperties.Clear();
            mPaths.Clear();
        }

        public void CloseAll()
        {
            CloseCurrent();
        }

        public void Dispose()
        {
            CloseAll();
        }

        public void Install()
        {
            // Install only writes the product's key under Uninstall. Unlike SharpSetup, which
            // drives Windows Installer, it runs no installer transaction, so no files are placed.
            using (var key = Registry.LocalMachine.CreateSubKey(cUninstallKey + CheckOpen()))
            {
                key.SetValue("DisplayName", GetProperty("ProductName"));
                key.SetValue(cLocalPackage, mPackage ?? "");
            }
            Mode = MsiInstallationModes.Installed;
            Progress?.Invoke(100);
        }

        public void Uninstall()
        {
            // With false as the second argument, a product key that is already gone is not an
            // error, so Uninstall can be called twice.
            Registry.LocalMachine.DeleteSubKeyTree(cUninstallKey + CheckOpen(), false);
            Mode = MsiInstallationModes.NotInstalled;
            Progress?.Invoke(100);
        }

        public void SetProperty(string name, string value)
        {
            mProperties[name] = value;
        }

        public string GetProperty(string name)
        {
            return mProperties.TryGetValue(name, out var value) ? value : string.Empty;
        }

        public void SetPath(string directory, string path)
        {
            mPaths[directory] = path;
        }

        public string GetPath(string directory)
        {
            if (mPaths.TryGetValue(directory, out var path))
            {
                return path;
            }
            throw new MsiException("Unknown directory " + directory, 267);
        }

        private void SetProduct(Guid productCode)
        {
            ProductCode = productCode;
            Mode = IsProductInstalled(productCode) ? MsiInstallationModes.Installed : MsiInstallationModes.NotInstalled;
        }

        /// <summary>
        /// The key name of the open product; with none open the error is reported and thrown.
        /// </summary>
        private string CheckOpen()
        {
            if (Mode == MsiInstallationModes.None)
            {
                const string cMessage = "No product is open";
                Error?.Invoke(cMessage);
                throw new MsiException(cMessage, 1603);
            }
            // Progress reports only 0 here and 100 at the end, with no steps in between.
            Progress?.Invoke(0);
            return ProductCode.ToString("B").ToUpperInvariant();
        }
    }

    public static class SetupHelper
    {
        private static bool sSilent;

        public static event EventHandler Install;
        public static event EventHandler SilentInstall;

        public static void Initialize(string[] arguments)
        {
            sSilent = arguments.Contains("sssp.mode=silent", StringComparer.OrdinalIgnoreCase);
        }

        public static void StartInstallation()
        {
            (sSilent ? SilentInstall : Install)?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// The name of the setup's folder is the product code.
        /// </summary>
        public static Guid GetProductGuidFromPath()
        {
            return new Guid(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Name);
        }

        public static InstallationModeCollection GetStandardInstallationModes(MsiInstallationModes modes)
        {
            var collection = new InstallationModeCollection();
            if (modes == MsiInstallationModes.NotInstalled)
            {
                collection.Add(InstallationMode.Install);
            }
            else if (modes == MsiInstallationModes.Installed)
            {
                collection.Add(InstallationMode.Uninstall);
                collection.Add(InstallationMode.Reinstall);
            }
            return collection;
        }
    }
}
