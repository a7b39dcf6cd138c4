/*
 * Turns a setup command line of KEY=value arguments into three static collections that the rest of
 * the setup code reads. Every argument goes into MSIOptions, which KSetupHelper later applies as
 * installer properties or directory paths. A fixed set of keys is also copied to SetupOptions,
 * which Helper and the logging code read. SharpSetupArguments gathers switches for the SharpSetup
 * host. The collections are filled in the constructor and never cleared here, so a parser must be
 * built before any reader looks at them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SharpSetup.Base;

namespace _Talteto.Setup.Core
{
    public class CommandLineParser
    {
        public static readonly Dictionary<string, string> MSIOptions = new Dictionary<string, string>();
        public static readonly List<string> SharpSetupArguments = new List<string>();
        public static readonly Dictionary<string, string> SetupOptions = new Dictionary<string, string>();
        private string[] mCmdLine;

        public CommandLineParser(string[] cmdLine)
        {
            mCmdLine = cmdLine;
            ParseCommandLine();
        }

        private void ParseCommandLine()
        {
            // This switch is added on every parse before any argument is read, so constructing a
            // second parser adds it again.
            SharpSetupArguments.Add("sssp.tempdir=true");
            foreach (var argument in mCmdLine)
            {
                // An argument without '=' stops parsing with an exception, and entries from
                // earlier arguments stay in the static collections.
                if (argument.Contains('=') == false)
                {
                    throw new ArgumentException("Invalid CommandLine Argument " + argument);
                }
                // An argument must split into exactly two parts: "A=b" passes, while "A=b=c"
                // throws, so a value can't itself contain '='.
                var sub = argument.Split('=');
                if (sub.Length != 2)
                {
                    throw new ArgumentException("Argument " + argument + " is invalid");
                }
                var key = sub[0].ToUpper();
                var value = sub[1];

                // SILENT is kept only when its value is TRUE in any case; SILENT=false still
                // reaches MSIOptions below but adds no silent switch.
                if (string.Equals(key, "SILENT", StringComparison.OrdinalIgnoreCase) && string.Equals(value,"TRUE",StringComparison.OrdinalIgnoreCase))
                {
                    SharpSetupArguments.Add("sssp.mode=silent");
                    if (SetupOptions.ContainsKey(key))
                    {
                        SetupOptions[key] = value;
                    }
                    else
                    {
                        SetupOptions.Add(key, value);
                    }
                }
                if (key == "DISABLEMETRICS")
                {
                    Check(key,value);
                }
                if (key == "LOGFILE")
                {
                    // Each LOGFILE argument adds its own switch, so a repeated LOGFILE leaves two
                    // switches here while SetupOptions keeps only the last value.
                    SharpSetupArguments.Add("sssp.logfile=" + value);
                }
                // The listed keys are copied to SetupOptions, and the last occurrence wins; apart
                // from SILENT and DISABLEMETRICS above, other keys reach only MSIOptions.
                switch (key)
                {
                    case "COLORSCHEMA":
                    case "EXTERNALTHEME":
                    case "COMPANY":
                    case "PRODUCTGUID":
                    case "PRODUCTINFOFILE":
                    case "INSTALLLOGMODE":
                    case "INSTALLATIONMODE":
                    case "LOGFILE":
                    case "LOGSHARP":
                        if (SetupOptions.ContainsKey(key))
                        {
                            SetupOptions[key] = value;
                        }
                        else
                        {
                            SetupOptions.Add(key, value);
                        }
                        break;
                }
                // Every accepted argument, including setup-only keys such as SILENT or LOGFILE, is
                // also stored here as an installer option.
                if (MSIOptions.ContainsKey(key))
                {
                    MSIOptions[key] = value;
                }
                else
                {
                    MSIOptions.Add(key, value);
                }
            }
        }

        /// <summary>
        /// Stores option only when value is TRUE in any case; any other value leaves an earlier
        /// entry untouched.
        /// </summary>
        private void Check(string option, string value)
        {
            if (string.Equals(value, "TRUE", StringComparison.OrdinalIgnoreCase))
            {
                if (SetupOptions.ContainsKey(option))
                {
                    SetupOptions[option] = value;
                }
                else
                {
                    SetupOptions.Add(option, value);
                }
            }
        }
    }
}
