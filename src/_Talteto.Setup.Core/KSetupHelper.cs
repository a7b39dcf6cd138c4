/*
 * Wraps the Windows Installer calls used before and around an install. SetMsiProperties and
 * EnableLogging push the values gathered by CommandLineParser into the shared
 * MsiConnection.Instance, so the parser must have run first. CheckLaunchConditions opens the
 * package through SharpSetup to read its product code. For a product not yet installed, it then
 * opens the package again through the native msi.dll imports, runs FindRelatedProducts and tests
 * each LaunchCondition row with EvaluateCondition. The enums mirror the native constants that
 * these calls take or return.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using SharpSetup.Base;

namespace _Talteto.Setup.Core
{
    public static class KSetupHelper
    {
        [DllImport("msi.dll", EntryPoint = "MsiOpenPackageW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern uint MsiOpenPackage([MarshalAs(UnmanagedType.LPWStr)] string filename, out MsiSafeHandle handle);

        [DllImport("msi.dll", EntryPoint = "MsiQueryProductStateW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern INSTALLSTATE MsiQueryProductState([MarshalAs(UnmanagedType.LPWStr)] string product);

        [DllImport("msi.dll", EntryPoint = "MsiGetPropertyW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern uint MsiGetProperty(MsiSafeHandle product, [MarshalAs(UnmanagedType.LPWStr)] string name, StringBuilder valueBuf, ref int size);

        [DllImport("msi.dll", EntryPoint = "MsiDoActionW", CharSet = CharSet.Unicode, ExactSpelling =true)]
        public static extern uint MsiDoAction(MsiSafeHandle database, [MarshalAs(UnmanagedType.LPWStr)]  string action);

        [DllImport("msi.dll", EntryPoint = "MsiEvaluateConditionW", CharSet = CharSet.Unicode, ExactSpelling=true)]
        public static extern MSICONDITION MsiEvaluateCondition(MsiSafeHandle product, [MarshalAs(UnmanagedType.LPWStr)] string szCondition);


        /// <summary>
        /// Works on MsiConnection.Instance, not on the connection argument. An option whose key
        /// names a row of the package's Directory table and whose value is a rooted path is set as
        /// that directory's path. Every option, directory or not, is then also set as a property.
        /// For example, INSTALLDIR=C:\App gets both calls, while INSTALLDIR=App gets only the
        /// property.
        /// </summary>
        public static void SetMsiProperties(MsiConnection connection)
        {
            var folders = MsiConnection.Instance.Database.ExecuteColumn("SELECT Directory FROM Directory");
            foreach (var item in CommandLineParser.MSIOptions)
            {
                if (folders.Contains(item.Key))
                {
                    try
                    {
                        if (Path.IsPathRooted(item.Value))
                        {
                            MsiConnection.Instance.SetPath(item.Key, item.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing SetPath is written to the console and the loop goes on, so the
                        // property is still set for that key.
                        Console.WriteLine(ex.ToString());
                    }

                }
                MsiConnection.Instance.SetProperty(item.Key, item.Value);
            }
        }

        public static void EnableLogging(MsiConnection connection)
        {
            // LOGSHARP switches to SharpSetup's own logging and skips the native path below. The
            // log goes to LOGFILE if that is given, otherwise to a renamed temp file.
            if (CommandLineParser.SetupOptions.ContainsKey("LOGSHARP"))
            {
                MsiConnection.Instance.EnableLogging = true;
                if (CommandLineParser.SetupOptions.ContainsKey("LOGFILE"))
                {
                    MsiConnection.Instance.LogFile = CommandLineParser.SetupOptions["LOGFILE"];
                }
                else
                {
                    // Since temp is already a full path, Path.Combine returns temp plus ".log".
                    // The empty file that GetTempFileName created is renamed with that suffix and
                    // used as the log.
                    var temp = Path.GetTempFileName();
                    var dest = Path.Combine(Path.GetTempPath(), temp + ".log");
                    File.Move(temp, dest);
                    MsiConnection.Instance.LogFile = dest;
                }
                return;
            }
            var done = false;
            // Reaches MsiEnableLog by reflection on a SharpSetup type found in the MsiConnection
            // assembly. If the type or method is absent, or the call doesn't return 0, logging
            // falls back to EnableLogging on the connection.
            var assembly = Assembly.GetAssembly(typeof(MsiConnection));
            if (assembly != null)
            {
                var type = assembly.GetType("SharpSetup.NativeMethods");
                if (type != null)
                {
                    var method = type.GetMethod("MsiEnableLog");
                    if (method != null)
                    {
                        // INSTALLLOGMODE is a '|'-separated list of names. "ERROR|WARNING" gives
                        // 0x2 | 0x4 = 0x6. An unknown name is skipped.
                        var logMode = 0;
                        if (CommandLineParser.SetupOptions.ContainsKey("INSTALLLOGMODE"))
                        {
                            var options = CommandLineParser.SetupOptions["INSTALLLOGMODE"].Split('|');
                            if (options.Length > 0)
                            {
                                foreach (var option in options)
                                {
                                    // Names are upper-cased because Enum.TryParse without the
                                    // ignore-case flag matches names exactly. A number string also
                                    // parses: "2" maps to WARNING and is kept, while "6" is no
                                    // single defined member, so IsDefined drops it.
                                    if (Enum.TryParse(option.ToUpper(), out INSTALLLOGMODE parsed)
                                        && Enum.IsDefined(typeof(INSTALLLOGMODE), parsed))
                                    {
                                        logMode |= (int)parsed;
                                    }
                                }
                            }
                        }
                        // With no INSTALLLOGMODE entry, or no recognised name in it, the mode
                        // falls back to 0xFFF.
                        if (logMode == 0)
                        {
                            logMode = 0xFFF;
                        }
                        string logFile;
                        if (CommandLineParser.SetupOptions.ContainsKey("LOGFILE"))
                        {
                            logFile = CommandLineParser.SetupOptions["LOGFILE"];
                        }
                        else
                        {
                            var temp = Path.GetTempFileName();
                            logFile = Path.Combine(Path.GetTempPath(), temp + ".log");
                            File.Move(temp, logFile);
                        }
                        // The third argument asks for appending, so an existing LOGFILE keeps its
                        // earlier content.
                        var res = method.Invoke(null, new object[] { logMode, logFile, INSTALLLOGATTRIBUTES.INSTALLLOGATTRIBUTES_APPEND });
                        // Success means an exact uint 0; any other return type or any non-zero
                        // code leaves done false.
                        done = res is uint code && code == 0;
                    }
                }
            }
            if (!done)
            {
                MsiConnection.Instance.EnableLogging = true;
            }
        }

        /// <summary>
        /// Returns the first launch condition that doesn't evaluate to true, together with its
        /// description. Both fields stay null when every condition passes, when the product is
        /// already installed, when FindRelatedProducts fails, or when any step throws, since
        /// exceptions are only traced.
        /// </summary>
        public static LaunchCondition CheckLaunchConditions(string msiFile)
        {
            string failed = null;
            string description = null;
            try
            {
                MsiConnection.Instance.Open(msiFile, new MsiOpenInfo
                {
                    ApplyLocalizationTransform = false,
                    InitialActions = InitialActions.ApplyTransforms
                });

                var guid = MsiConnection.Instance.ProductCode;
                // This open is needed only for the product code, so the connection is closed
                // before the native calls open the package.
                MsiConnection.Instance.CloseCurrent();

                var msiFilePath = msiFile;
                // A relative package path is resolved against the entry assembly's directory, not
                // the current directory, for the native open and the database below.
                if (!Path.IsPathRooted(msiFilePath))
                {
                    msiFilePath = Path.Combine(
                        Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), msiFilePath);
                }

                // The product code is wrapped in braces for the query. UNKNOWN means the product
                // isn't registered, and only then are launch conditions checked.
                if (MsiQueryProductState($"{{{guid}}}") == INSTALLSTATE.UNKNOWN)
                {
                    MsiHelper.Check(MsiOpenPackage(msiFilePath, out var handle));
                    using (handle)
                    {
                        // invoke the FindRelatedProducts action so we can evaluate launch 
                        // conditions based on upgradable products.
                        if (MsiDoAction(handle, "FindRelatedProducts") == 0)
                        {
                            using (var database = new MsiDatabase(msiFilePath))
                            {
                                var query = "SELECT Condition, Description FROM LaunchCondition";
                                var queryResult = database.Execute(query, MsiQueryOptions.None);
                                foreach (var currentOutput in queryResult)
                                {
                                    var currentCondition = currentOutput[0];
                                    var currentDescription = currentOutput[1];
                                    // Evaluation uses the native handle, so properties set by
                                    // FindRelatedProducts are visible; the database object only
                                    // supplies the condition rows. Rows are tested in query order,
                                    // and the loop stops at the first failure.
                                    if (EvaluateCondition(handle, currentCondition) == false)
                                    {
                                        failed = currentCondition;
                                        description = currentDescription;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
            return new LaunchCondition()
            {
                Condition = failed,
                Description = description
            };
        }

        /// <summary>
        /// Reads a property in two calls. The first call, with no buffer, reports the value's
        /// length without the terminating null. That length is incremented to leave room for the
        /// null before the second call fills the buffer. A four-character value such as 1033 gives
        /// 4, then a buffer of 5.
        /// </summary>
        public static string GetPropertyInternal(MsiSafeHandle handle, string name)
        {
            var length = 0;
            MsiHelper.Check(MsiGetProperty(handle, name, null, ref length));
            length++;
            var value = new StringBuilder(length);
            MsiHelper.Check(MsiGetProperty(handle, name, value, ref length));
            return value.ToString();
        }

        /// <summary>
        /// Only MSICONDITION_TRUE yields true. An empty condition (NONE), an evaluation error and
        /// FALSE all yield false, so CheckLaunchConditions reports each of them as a failed
        /// condition.
        /// </summary>
        public static bool EvaluateCondition(MsiSafeHandle handle, string condition)
        {
            switch (MsiEvaluateCondition(handle, condition))
            {
                case MSICONDITION.MSICONDITION_TRUE:
                    return true;
                case MSICONDITION.MSICONDITION_NONE:
                    return false;
                case MSICONDITION.MSICONDITION_ERROR:
                    return false;
                case MSICONDITION.MSICONDITION_FALSE:
                    return false;
                default:
                    return false;
            }
        }

        public enum MSICONDITION
        {
            MSICONDITION_FALSE = 0,
            MSICONDITION_TRUE = 1,
            MSICONDITION_NONE = 2,
            MSICONDITION_ERROR = 3
        }

        public struct LaunchCondition
        {
            public string Condition { get; set; }
            public string Description { get; set; }
        }

        public enum INSTALLSTATE
        {
            ABSENT = 2,
            ADVERTISED = 1,    // advertised feature
            BADCONFIG = -6,        // configuration data corrupt
            BROKEN = 0,
            DEFAULT = 5,       // use default state
            INCOMPLETE = -5,
            INVALIDARG = -2,       // invalid function argument
            LOCAL = 3,         // component being run locally
            MOREDATA = -3,     // buffer overflow - returned when querying for string value using empty string buffer - to determine required size: (MsiGetFeatureInfo, MsiGetProductInfo, MsiGetProductInfoEx, MsiGetPatchInfo)
            SOURCE = 4,        // component being run from source (significance: MsiGetComponentState)
            SOURCEABSENT = -4,     // run from source, source is unavailable
            UNKNOWN = -1,      // unrecognized product or feature (default return when ::MsiQueryProductState/::MsiQueryFeatureState fails)
        }

        /// <summary>
        /// Each member is a single bit: FATALEXIT is 1 &lt;&lt; 0 = 1, ERROR is 1 &lt;&lt; 1 = 2
        /// and INFO is 1 &lt;&lt; 4 = 16. EnableLogging ORs the chosen members together.
        /// </summary>
        [Flags]
        internal enum INSTALLLOGMODE
        {
            FATALEXIT = (1 << (31 - 31)),
            ERROR = (1 << (31 - 30)),
            WARNING = (1 << (31 - 29)),
            USER = (1 << (31 - 28)),
            INFO = (1 << (31 - 27)),
            RESOLVESOURCE = (1 << (31 - 25)),
            OUTOFDISKSPACE = (1 << (31 - 24)),
            ACTIONSTART = (1 << (31 - 23)),
            ACTIONDATA = (1 << (31 - 22)),
            COMMONDATA = (1 << (31 - 20)),
            PROPERTYDUMP = (1 << (31 - 21)),
            VERBOSE = (1 << (31 - 19)),
            EXTRADEBUG = (1 << (31 - 18)),
            LOGONLYONERROR = (1 << (31 - 17)),
            FILESINUSE = (1 << (31 - 26))
        }
        
        [Flags]
        internal enum INSTALLLOGATTRIBUTES
        {
            INSTALLLOGATTRIBUTES_NONE = 0, //** Default */
            INSTALLLOGATTRIBUTES_APPEND = (1 << 0),
            INSTALLLOGATTRIBUTES_FLUSHEACHLINE = (1 << 1)
        }
    }
}
