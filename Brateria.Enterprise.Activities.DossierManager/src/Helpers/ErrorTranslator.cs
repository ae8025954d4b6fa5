/*
 * Turns a raw error message into a user-facing one. It first scans a semicolon-separated
 * translation file next to the executing assembly and returns the first translation whose key
 * appears in the message. Otherwise it cuts the message down to its first "Message: ..." sentence
 * and drops a trailing details or stacktrace marker.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Core = Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.DossierManager.Helpers
{
    internal static class ErrorTranslator
    {
        internal static string TranslateError(string errorMessage)
        {
            // Handle null and very short messages
            if (errorMessage == null || errorMessage.Length < 8)
            {
                return errorMessage;
            }

            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            // Location is a plain file path; a UriBuilder cannot parse a Unix one (/opt/app/x.dll).
            var directoryName = Path.GetDirectoryName(assemblyLocation);
            // Resolved next to the executing assembly, in its Systemfiles folder.
            var filePath = Path.Combine(directoryName, "Systemfiles", "ErrorTranslations.txt");
            // The file is read again on every call, and the first matching line in file order
            // wins.
            var translations = File.ReadLines(filePath);
            foreach (var line in translations)
            {
                var parts = line.Split(';');
                // Only lines with exactly one semicolon count. For example, "timeout;The server
                // did not answer" maps any message containing "TIMEOUT" to the second part; any
                // other line is skipped.
                if (parts.Length == 2 && errorMessage.Contains(parts[0], StringComparison.OrdinalIgnoreCase))
                {
                    return parts[1];
                }
            }
            return ExtractMessage(errorMessage);
        }        
        
        static string ExtractMessage(string input)
        {
            string pattern = @"Message:\s*(.+?)\.";
            var match = Regex.Match(input, pattern, RegexOptions.None, TimeSpan.FromMilliseconds(Core.Global.RegexTimeout));
            // The lazy .+? stops at the first period, so "Failed. Message: Disk full. More" gives
            // "Message: Disk full.".
            string result = match.Success ? "Message: " + match.Groups[1].Value.Trim() + "." : input;

            // Clean up trailing details/stacktrace markers
            result = Regex.Replace(result, @"\s*(details:|stacktrace:)\s*$", "", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Core.Global.RegexTimeout));

            return result;
        }
    }
}
