/*
 * Decides whether a folder is excluded from inventory by testing it and each of its parent folders
 * against the patterns of one Regex dictionary, one pattern per line. Load checks the dictionary's
 * type, reads its file and compiles each non-blank line with its 1-based line number. IsExcluded
 * then reports the first hit with a reason naming the dictionary, line and matching folder. Load
 * and match errors surface as InvalidOperationException naming the dictionary and, where known,
 * the line.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common.IO;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Repository.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.Activities.Inventory.Services;

/// <summary>Folder exclusions use one existing Regex dictionary and record the matched line for auditable repartition/refinement.</summary>
internal sealed class FolderExclusionMatcher
{
    private readonly string dictionaryName;
    private readonly List<(int Line, Regex Pattern)> patterns = [];

    private FolderExclusionMatcher(string name) => dictionaryName = name;

    public static FolderExclusionMatcher Load(InventoryFastSettings settings)
    {
        // With no dictionary selected the matcher has no patterns, so IsExcluded returns false for
        // every path.
        if (settings.ExcludedFoldersDictionaryId == Guid.Empty) return new FolderExclusionMatcher("");
        var dictionary = settings.ExcludedFoldersDictionary ??
            throw new InvalidOperationException("Excluded folders dictionary could not be found. Select an existing Regex dictionary or <None>.");
        // Replacement values are rejected because each line must be a single pattern.
        if (dictionary.DictionaryType != Dictionary.DictionaryTypes.Regex || dictionary.IsReplaceValues)
            throw new InvalidOperationException($"Excluded folders dictionary '{dictionary.Name}' must be a Regex dictionary with one pattern per line and replacement values disabled.");
        var matcher = new FolderExclusionMatcher(dictionary.Name);
        try
        {
            var projectPath = ProjectsCollection.ParseRelativePath(dictionary.ConnectionString, dictionary.ProjectId);
            var lines = EncodingTextFileHelper.ReadAllLines(projectPath);
            // Each match is limited to one second; a pattern that runs longer fails at match time
            // in IsExcluded rather than here.
            var options = RegexOptions.CultureInvariant | (dictionary.IsIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
            for (var i = 0; i < lines.Length; i++)
            {
                var pattern = lines[i].Trim();
                if (pattern.Length == 0) continue;
                try { matcher.patterns.Add((i + 1, new Regex(pattern, options, TimeSpan.FromSeconds(1)))); }
                catch (ArgumentException ex) { throw new InvalidOperationException($"Excluded folders dictionary '{dictionary.Name}', line {i + 1}: invalid regular expression. {ex.Message}", ex); }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            throw new InvalidOperationException($"Cannot load excluded folders dictionary '{dictionary.Name}': {ex.Message}", ex);
        }
        return matcher;
    }

    public bool IsExcluded(string fullPath, out string reason)
    {
        reason = "";
        if (patterns.Count == 0) return false;
        // Match the folder itself and every parent folder.
        for (DirectoryInfo? d = new(fullPath); d != null; d = d.Parent)
        {
            foreach (var (line, pattern) in patterns)
            {
                try
                {
                    if (!pattern.IsMatch(d.FullName)) continue;
                    reason = $"dictionary '{dictionaryName}', line {line}, matching folder '{d.FullName}'"; return true;
                }
                catch (RegexMatchTimeoutException ex) { throw new InvalidOperationException($"Excluded folders dictionary '{dictionaryName}', line {line}: regex timed out for folder '{d.FullName}'.", ex); }
            }
        }
        return false;
    }
}
