using System;
using System.IO;

namespace SoftwareUnitSetupCommonActions.Util
{
    /// <summary>
    /// Reads keys of an ini file; section and key names match ignoring case.
    /// </summary>
    public class IniFileAccess
    {
        private readonly string mPath;

        public IniFileAccess(string path)
        {
            mPath = path;
        }

        /// <summary>
        /// Returns the length of the value read; 0 and "" where the file, section or key is missing.
        /// </summary>
        public int Read(string key, string section, out string value)
        {
            value = string.Empty;
            if (!File.Exists(mPath))
            {
                return 0;
            }

            var inSection = false;
            foreach (var rawLine in File.ReadAllLines(mPath))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                var pos = line.IndexOf('=');
                if (inSection && pos > 0 && string.Equals(line.Substring(0, pos).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    value = line.Substring(pos + 1).Trim();
                    return value.Length;
                }
            }
            return 0;
        }
    }
}
