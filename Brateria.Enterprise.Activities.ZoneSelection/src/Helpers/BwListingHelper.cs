namespace Brateria.Enterprise.Activities.ZoneSelection.Helpers
{
    /// <summary>
    /// Helpers for black and white listing
    /// </summary>
    public static class BwListingHelper
    {
        /// <summary>
        /// Determines whether the value in the cleaned version (without punctuation and spaces) 
        /// matches the black or white listing value in the clean version
        /// </summary>
        /// <param name="s1">The value</param>
        /// <param name="s2">The black or white value</param>
        /// <param name="isIgnoreCase">if set to <c>true</c> [is ignore case].</param>
        /// <returns>true when the black or white list value matches the value</returns>
        public static bool IsCleanedMatch(string s1, string s2, bool isIgnoreCase)
        {
            // Ignoring case compares ordinally. Otherwise the comparison is case-sensitive under
            // the current culture.
            var comparison = isIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.CurrentCulture;
            if (string.IsNullOrWhiteSpace(s1))
                return false;

            // Strips the listed punctuation and spaces from both sides before comparing, while
            // tabs stay. Example: "A.B, C" matches "ABC".
            return string.Join("", s1.Split('.', ',', ';', ':', '?', '!', '"', '\'', '|', ' ')).Equals(string.Join("", s2.Split('.', ',', ';', ':', '?', '!', '"', '\'', '|', ' ')), comparison);
        }
    }
}
