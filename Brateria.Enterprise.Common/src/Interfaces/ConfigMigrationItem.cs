using System;
using Brateria.Enterprise.Common;
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A single search-and-replace rule that migrates one configuration value, either by a bracketed
/// property-name match or by a regular expression.
/// </summary>
public class ConfigMigrationItem
{
    public ConfigMigrationItem() { }
    public ConfigMigrationItem( string search, string replace )
    {
        SearchText = search;
        ReplaceText = replace;
    }

    /// <summary>
    /// search text. One special scenario is whether it contains a leading and ending brace '[', ']'
    /// when they are contained the text between them is compared case insensitive with the passed
    /// migration property, such as filebasedobjectselectmode or activityexecutionmode.
    /// If the values match, the replace text is returned, otherwise the source is returned unchanged.
    /// Without braces the search text is used as a case insensitive regular expression on the source.
    /// </summary>
    public string? SearchText { get; set; }
    public string? ReplaceText { get; set; }
    public string? Migrate( string source, MigrationProperties property = MigrationProperties.None, bool addIfMissing = false )
    {
        if(SearchText.StartsWith("[") && SearchText.EndsWith("]"))
        {
            if(addIfMissing || !string.IsNullOrWhiteSpace(source))
            {
                // For example, "[ActivityExecutionMode]" yields "activityexecutionmode". The
                // comparison below ignores case anyway, so the lowering does not change the
                // result.
                string testVal = SearchText.Substring(1, SearchText.Length - 2).ToLower();
                if(testVal.Equals(property.ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    return ReplaceText;
                } 
            }
            return source;
        }
        else
        {
            // Only the regex branch maps a null source to null. The bracket branch hands back
            // source unchanged, even when it is null.
            if(source == null)
            {
                return null;
            }
            // If the match runs past Global.RegexTimeout, this throws RegexMatchTimeoutException
            // instead of returning source.
            return Regex.Replace(source, SearchText, ReplaceText, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(Global.RegexTimeout));
        }

    }
}
