using System;
using System.Diagnostics;
using System.IO;

namespace SoftwareUnitSetupCommonActions.Util
{
    /// <summary>
    /// Writes each line to the trace and, after Init, to the log file.
    /// </summary>
    public static class Logger
    {
        private static readonly object sLock = new object();
        private static string sLogFile = string.Empty;

        public static void Init(string logFile, bool append)
        {
            lock (sLock)
            {
                sLogFile = logFile;
                if (!append)
                {
                    File.WriteAllText(sLogFile, string.Empty);
                }
            }
        }

        public static void Out(string format, params object[] args)
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + (args.Length > 0 ? string.Format(format, args) : format);
            Trace.WriteLine(line);
            lock (sLock)
            {
                if (sLogFile.Length > 0)
                {
                    File.AppendAllText(sLogFile, line + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Appends the content of one log file to another; a missing source appends nothing.
        /// </summary>
        public static void AppendLogFile(string fromFile, string toFile)
        {
            lock (sLock)
            {
                if (File.Exists(fromFile))
                {
                    File.AppendAllText(toFile, File.ReadAllText(fromFile));
                }
            }
        }
    }
}
