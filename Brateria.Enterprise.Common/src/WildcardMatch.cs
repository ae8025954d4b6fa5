using System;

namespace Brateria.Enterprise.Common
{
    /// <summary>
    /// Matches text against a pattern in which '*' stands for any run of characters and '?' for
    /// one character, as the lookups of CSV files and local databases use it.
    /// </summary>
    public static class WildcardMatch
    {
        /// <summary>
        /// True when the whole of text matches pattern. A null text is taken as empty.
        /// </summary>
        public static bool EqualsWildcard(string text, string pattern, bool ignoreCase)
        {
            text ??= string.Empty;
            pattern ??= string.Empty;
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            int t = 0, p = 0, star = -1, mark = 0;
            while (t < text.Length)
            {
                if (p < pattern.Length && (pattern[p] == '?' || string.Compare(text, t, pattern, p, 1, comparison) == 0) && pattern[p] != '*')
                {
                    t++;
                    p++;
                }
                else if (p < pattern.Length && pattern[p] == '*')
                {
                    // Remember the star and first let it match nothing.
                    star = p++;
                    mark = t;
                }
                else if (star >= 0)
                {
                    // Let the last star take one more character.
                    p = star + 1;
                    t = ++mark;
                }
                else
                {
                    return false;
                }
            }

            while (p < pattern.Length && pattern[p] == '*')
            {
                p++;
            }
            return p == pattern.Length;
        }
    }
}
