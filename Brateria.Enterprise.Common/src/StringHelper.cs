using System.Collections.Generic;
using System.Text;

namespace Brateria.Enterprise.Common
{
    /// <summary>
    /// String helpers for file names and for the fuzzy search of locators and databases.
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// Characters that OCR tends to mix up, each mapped to one representative. Both the search
        /// text and the text searched in go through the same map, so "1NV0ICE" and "INVOICE" meet.
        /// Upper and lower case are mapped alike, so the map works before and after IgnoreCase
        /// lowers the text.
        /// </summary>
        private static readonly Dictionary<char, char> FuzzyChars = new Dictionary<char, char>
        {
            ['O'] = '0', ['o'] = '0', ['Q'] = '0', ['D'] = '0',
            ['I'] = '1', ['i'] = '1', ['l'] = '1', ['L'] = '1', ['|'] = '1', ['!'] = '1',
            ['Z'] = '2', ['z'] = '2',
            ['S'] = '5', ['s'] = '5', ['$'] = '5',
            ['G'] = '6', ['b'] = '6',
            ['B'] = '8',
            ['g'] = '9', ['q'] = '9'
        };

        /// <summary>
        /// Characters that are not allowed in a Windows file name; each becomes '_'.
        /// </summary>
        private static readonly char[] InvalidFileNameChars = { '"', '<', '>', '|', ':', '*', '?' };

        /// <summary>
        /// Replaces characters not allowed in file names (control characters and " &lt; &gt; | : * ?)
        /// with '_'. Directory separators are kept, so a relative path such as an archive entry
        /// name stays a path. Null gives an empty string.
        /// </summary>
        public static string CleanFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(fileName.Length);
            foreach (char c in fileName)
            {
                sb.Append(char.IsControl(c) || System.Array.IndexOf(InvalidFileNameChars, c) >= 0 ? '_' : c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// With fuzzy set, replaces each OCR-confusable character by its representative (see
        /// FuzzyChars); without it the text comes back unchanged. Null stays null.
        /// </summary>
        public static string SubstituteChars(this string text, bool fuzzy)
        {
            if (!fuzzy || string.IsNullOrEmpty(text))
            {
                return text;
            }

            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                sb.Append(FuzzyChars.TryGetValue(c, out char substitute) ? substitute : c);
            }

            return sb.ToString();
        }
    }
}
