using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Activities.MetadataCleaning.Settings;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.MetadataCleaning.Helpers;

/// <summary>
/// Applies one CleaningConditions value to a single property and logs the property name when a
/// value is removed.
/// </summary>
internal class PropertyCleaner
{
    /// <summary>
    /// Applies the cleaned value to a property when different, avoiding blind assignment.
    /// </summary>
    public static void ApplyCleanedProperty(
        string propertyName,
        ref string target,
        CleaningConditions condition,
        List<string> removal,
        List<string> exclude,
        ConcurrentBag<string> log)
    {
        var cleaned = CleanProperty(propertyName, target, condition, removal, exclude, log);
        if (cleaned != target)
            target = cleaned;
    }

    /// <summary>
    /// Cleans a property by removing unwanted words and applying regular expressions if necessary.
    /// </summary>
    /// <param name="propertyName">The name of the property being cleaned.</param>
    /// <param name="currentValue">The current value of the property.</param>
    /// <param name="condition">The cleaning condition to apply.</param>
    /// <param name="removalPatterns">A list of words to remove from the property value.</param>
    /// <param name="exclusionPatterns">A list of words to exclude from cleaning.</param>
    /// <param name="removedPropertiesLog">A log to record the names of removed properties.</param>
    /// <returns>The cleaned value of the property.</returns>
    public static string CleanProperty(
        string propertyName,
        string currentValue,
        CleaningConditions condition,
        List<string> removalPatterns,
        List<string> exclusionPatterns,
        ConcurrentBag<string> removedPropertiesLog)
    {
        if (condition == CleaningConditions.NoCleaning) return currentValue;

        if (condition == CleaningConditions.CleanAlways)
        {
            // Returns empty even for a blank value, but only non-blank values are logged.
            if (!string.IsNullOrWhiteSpace(currentValue)) removedPropertiesLog.Add(propertyName);
            return string.Empty;
        }
        
        if (condition == CleaningConditions.CleanConditionallyByRegex)
        {
            // Blank values are returned unchanged and never logged.
            if (string.IsNullOrWhiteSpace(currentValue)) return currentValue;

            // Exclusions are checked first and win, so a value matching both lists is kept. Every
            // pattern is a case-insensitive regex limited by Global.RegexTimeout milliseconds; a
            // timeout throws out of this method.
            var excluded = exclusionPatterns.Any(pattern =>
                Regex.IsMatch(currentValue, pattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout)));

            if (excluded)
                return currentValue;

            // One removal match clears the whole value, not just the matched part. For example,
            // "Team Alpha" with pattern "alpha" becomes empty.
            var matched = removalPatterns.Any(pattern =>
                Regex.IsMatch(currentValue, pattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout)));

            if (matched)
            {
                removedPropertiesLog.Add(propertyName);
                return string.Empty;
            }
        }

        // Also reached for a condition value outside the three defined members.
        return currentValue;
    }
}
