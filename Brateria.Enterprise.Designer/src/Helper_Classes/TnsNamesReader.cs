/*
 * Locates the Oracle tnsnames.ora file and lists the aliases defined in it. The TNS_ADMIN
 * environment variable is checked first. Otherwise, on Windows only, the first KEY_ subkey under
 * HKLM\SOFTWARE\ORACLE supplies an ORACLE_HOME, under which NETWORK\ADMIN and then NET80\ADMIN are
 * tried. ReadTextFile resolves the path and takes each alias from the line above a DESCRIPTION
 * entry.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Runtime.Versioning;
    using System.Collections.Concurrent;

    public class TnsNamesReader
    {
        static readonly Regex _environmentPathRegex = new Regex(@"[a-zA-Z]:\\[a-zA-Z0-9\\]*(oracle|app)[a-zA-Z0-9_.\\]*(?=bin)",
            RegexOptions.Compiled);
        static readonly string _tnsAdmin = "TNS_ADMIN";

        /// <summary>
        /// Returns subkey names, not paths, under HKLM\SOFTWARE\ORACLE that start with KEY_ in any
        /// letter case, or an empty list when that key is absent.
        /// </summary>
        [SupportedOSPlatform("windows")]
        static List<string> GetOracleHomes()
        {
            var names = new List<string>();

            var localMachineKey = Registry.LocalMachine;
            var oracleHomekeys = localMachineKey.OpenSubKey("SOFTWARE\\ORACLE");
            if (oracleHomekeys != null) // if not will be null ref exception
            {
                var subkeyNames = oracleHomekeys.GetSubKeyNames();
                foreach (string subkeyName in subkeyNames)
                {
                    if (!subkeyName.StartsWith("KEY_", StringComparison.OrdinalIgnoreCase))
                        continue;

                    names.Add(subkeyName);
                }
            }

            return names;
        }

        /// <summary>
        /// Reads the ORACLE_HOME value of the named subkey as a string, which becomes the base
        /// directory for the tnsnames.ora search.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static string GetOracleHomePath(string OracleHomeRegistryKey)
        {
            var localMachine = Registry.LocalMachine;
            var oracleHomeKey = localMachine.OpenSubKey("SOFTWARE\\ORACLE\\" + OracleHomeRegistryKey);

            if (!oracleHomeKey.Equals(""))
                return oracleHomeKey.GetValue("ORACLE_HOME").ToString();

            return "";
        }

        /// <summary>
        /// Gets the full path to the tnsnames.ora file
        /// </summary>
        public static string GetTNSNAMESORAFilePath()
        {
            // First, see if there's a hard-coded TNS_ADMIN.
            var tnsAdmin = Environment.GetEnvironmentVariable(_tnsAdmin);

            // TNS_ADMIN takes precedence on every platform, and the combined path is returned
            // without checking that the file exists.
            if (!string.IsNullOrEmpty(tnsAdmin))
                return Path.Combine(tnsAdmin, "tnsnames.ora");

            if (OperatingSystem.IsWindows())
            {
                var oracleHomes = GetOracleHomes();
                // Only the first home in registry enumeration order is consulted.
                var firstOracleHome = oracleHomes.FirstOrDefault();

                if (!string.IsNullOrEmpty(firstOracleHome))
                {
                    var oracleHomePath = GetOracleHomePath(firstOracleHome);

                    var tnsNamesOraFullPath = "";

                    if (!string.IsNullOrEmpty(oracleHomePath))
                    {
                        tnsNamesOraFullPath = oracleHomePath + @"\NETWORK\ADMIN\TNSNAMES.ORA";

                        // The NET80 path is used without its own existence check. If it is missing
                        // too, ReadTextFile cannot open it and returns an empty list.
                        if (!File.Exists(tnsNamesOraFullPath))
                            tnsNamesOraFullPath = oracleHomePath + @"\NET80\ADMIN\TNSNAMES.ORA";
                    }

                    return tnsNamesOraFullPath;
                }
            }

            return "";
        }

        public static List<string> ReadTextFile()
        {
            var filepath = GetTNSNAMESORAFilePath();

            // Null means no location could be determined. An empty list means a path was found but
            // the file could not be read or held no entries.
            if (string.IsNullOrEmpty(filepath))
                return null;

            string fileContents;
            var tnsNames = new List<string>();

            // Any exception while opening or reading is swallowed, and the list is returned as
            // built so far, which is empty if the file could not be read.
            try
            {
                using (StreamReader sr = File.OpenText(filepath.Trim()))
                {
                    fileContents = sr.ReadToEnd();

                    // "\r\n" is listed first so that Windows line endings count as one separator
                    // instead of leaving empty lines between entries.
                    string[] lines = fileContents.Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        // A line counts when, after spaces and "(" are trimmed from its ends, it
                        // contains DESCRIPTION in any case. The previous line, with "=" and spaces
                        // trimmed, is then taken as the alias: "MYDB =" followed by "
                        // (DESCRIPTION =" yields MYDB. Starting the check at the second line keeps
                        // the look-back in range.
                        if (i > 0 && lines[i].Trim(new char[] { ' ', '(' }).Contains("DESCRIPTION", StringComparison.OrdinalIgnoreCase))
                        {
                            string stringToTrim = lines[i - 1].Trim(new char[] { '=', ' ' });
                            tnsNames.Add(stringToTrim);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return tnsNames;
        }
    }
}
