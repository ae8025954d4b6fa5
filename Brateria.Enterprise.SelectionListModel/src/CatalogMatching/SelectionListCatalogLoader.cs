/*
 * Reads a catalog file, deserialises it and either throws with every problem found joined into one
 * message or returns the catalog with its full path and a hash of the same bytes that were parsed.
 * Validate walks the processes and collects messages rather than stopping at the first, checking
 * keys, titles, required collections, signals, signal groups, valuation rule references and parent
 * keys. Each regular expression met while validating is compiled through the matcher's cache, so a
 * dictionary passed in comes back filled and can be handed to a SelectionListMatcher to reuse
 * those compiled patterns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.SelectionListModel.CatalogMatching;

/// <summary>
/// A validated catalog with the path and SHA-256 of the exact bytes it was read from.
/// </summary>
public sealed record SelectionListCatalogSnapshot(string Path, SelectionListCatalog Catalog, string Sha256);

public static class SelectionListCatalogLoader
{
    /// <summary>
    /// Reads and validates a catalog file; the hash covers the bytes that were parsed.
    /// </summary>
    public static SelectionListCatalogSnapshot Load(string path)
    {
        // The full path is what the snapshot and the error messages report, so a relative path
        // resolves against the current directory at load time.
        var fullPath = System.IO.Path.GetFullPath(path);
        // The bytes are read once and the hash is taken of those same bytes, so the hash matches
        // exactly what was deserialised even if the file changes afterwards.
        var bytes = File.ReadAllBytes(fullPath);
        var catalog = JsonSerializer.Deserialize<SelectionListCatalog>(bytes, ModelJson.Options)
            ?? throw new InvalidDataException("The selection list catalog is empty: " + fullPath);
        var errors = Validate(catalog);
        if (errors.Count > 0) throw new InvalidDataException("Invalid selection list catalog: " + string.Join("; ", errors));
        return new SelectionListCatalogSnapshot(fullPath, catalog, ModelJson.Hash(bytes));
    }

    /// <summary>
    /// Returns every problem found; an empty list means the catalog is usable. Regular
    /// expressions are compiled into <paramref name="contextRegexes"/> when given.
    /// </summary>
    public static List<string> Validate(SelectionListCatalog catalog, Dictionary<string, Regex>? contextRegexes = null)
    {
        var errors = new List<string>();
        // Without a caller dictionary, compiled patterns go to a local ordinal cache that is
        // dropped on return, so only their syntax is checked.
        var regexes = contextRegexes ?? new Dictionary<string, Regex>(StringComparer.Ordinal);
        // An empty or missing process list is the only case that stops early; it returns a single
        // error.
        if (catalog.Processes is null || catalog.Processes.Count == 0)
        {
            errors.Add("The catalog has no processes.");
            return errors;
        }
        if (catalog.Normalization is null) errors.Add("Normalization is missing.");
        if (catalog.Scoring is null) errors.Add("Scoring is missing.");
        // Keys compare ordinally, so "A1" and "a1" are different processes; the set also feeds the
        // parent check after the loop.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var process in catalog.Processes)
        {
            if (process is null) { errors.Add("A process entry is empty."); continue; }
            var name = string.IsNullOrWhiteSpace(process.ProcessKey) ? "(no key)" : process.ProcessKey;
            if (string.IsNullOrWhiteSpace(process.ProcessKey)) errors.Add("A process has no processKey.");
            else if (!keys.Add(process.ProcessKey)) errors.Add($"Duplicate processKey '{name}'.");
            if (process.Official is null || string.IsNullOrWhiteSpace(process.Official.Title)) errors.Add($"Process '{name}' has no official title.");
            // The checks below dereference these collections, so a process missing any of them
            // gets one error and is skipped; its key is already recorded, so children can still
            // name it as their parent.
            if (process.Enrichment is null || process.Applicability is null || process.Subprocesses is null || process.ValuationRules is null || process.ActorIds is null)
            {
                errors.Add($"Process '{name}' misses enrichment, applicability, subprocesses, valuation rules or actors.");
                continue;
            }
            // Subprocess signals are validated too, and a null signal list on a subprocess counts
            // as empty.
            foreach (var signal in process.Enrichment.PositiveSignals.Concat(process.Enrichment.NegativeSignals)
                         .Concat(process.Subprocesses.SelectMany(s => (s.PositiveSignals ?? []).Concat(s.NegativeSignals ?? []))))
                ValidateSignal(signal, name, regexes, errors);
            // Groups match case-insensitively: a required group "Besluit" is met by a positive
            // signal in group "besluit". Negative signals never satisfy a required group.
            var groups = process.Enrichment.PositiveSignals.Select(s => s.Group).Where(g => !string.IsNullOrWhiteSpace(g)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var group in process.Enrichment.RequiredSignalGroups.Where(g => !groups.Contains(g)))
                errors.Add($"Process '{name}' requires signal group '{group}' that none of its positive signals has.");
            // This set must be complete before the subprocess loop, which checks every
            // ValuationRuleIds entry against it; a null rule, or an empty or repeated ruleId, adds
            // one error per entry.
            var rules = new HashSet<string>(StringComparer.Ordinal);
            foreach (var rule in process.ValuationRules)
                if (string.IsNullOrWhiteSpace(rule?.RuleId) || !rules.Add(rule.RuleId))
                    errors.Add($"Process '{name}' has a valuation rule without a unique ruleId.");
            var subprocessKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var subprocess in process.Subprocesses)
            {
                // A subprocess with a missing or repeated key is reported, and its rule references
                // are not checked.
                if (string.IsNullOrWhiteSpace(subprocess?.SubprocessKey) || !subprocessKeys.Add(subprocess.SubprocessKey))
                {
                    errors.Add($"Process '{name}' has a subprocess without a unique subprocessKey.");
                    continue;
                }
                foreach (var ruleId in (subprocess.ValuationRuleIds ?? []).Where(id => !rules.Contains(id)))
                    errors.Add($"Subprocess '{subprocess.SubprocessKey}' of '{name}' refers to unknown valuation rule '{ruleId}'.");
            }
        }
        // Parents are checked only after all keys are collected, so a parent may appear later in
        // the list than its child.
        foreach (var process in catalog.Processes.Where(p => p is not null && !string.IsNullOrWhiteSpace(p.ParentProcessKey)))
            if (!keys.Contains(process.ParentProcessKey!))
                errors.Add($"Process '{process.ProcessKey}' has unknown parent '{process.ParentProcessKey}'.");
        return errors;
    }

    private static void ValidateSignal(SelectionListSignal signal, string process, Dictionary<string, Regex> regexes, List<string> errors)
    {
        // An entry without an id or value gets one message and skips the weight, kind and pattern
        // checks.
        if (signal is null || string.IsNullOrWhiteSpace(signal.Id) || string.IsNullOrWhiteSpace(signal.Value))
        {
            errors.Add($"Process '{process}' has a signal without id or value.");
            return;
        }
        // Contributions are weight times channel weight, so NaN, infinities, zero and negative
        // weights are rejected.
        if (!double.IsFinite(signal.Weight) || signal.Weight <= 0)
            errors.Add($"Signal '{signal.Id}' of '{process}' needs a positive weight.");
        // This kind check is case-sensitive.
        if (signal.Kind is not ("term" or "regex"))
            errors.Add($"Signal '{signal.Id}' of '{process}' has unknown kind '{signal.Kind}'.");
        // Both context patterns are regexes whatever the kind; the value itself is compiled only
        // when Kind is exactly "regex".
        foreach (var pattern in new[] { signal.Kind == "regex" ? signal.Value : null, signal.RequiredContext, signal.ExcludedContext })
        {
            if (string.IsNullOrWhiteSpace(pattern)) continue;
            // A pattern that parses is cached for later matching; one that throws
            // ArgumentException is reported and not cached.
            try { SelectionListMatcher.Compile(pattern, regexes); }
            catch (ArgumentException exception) { errors.Add($"Signal '{signal.Id}' of '{process}' has an invalid pattern: {exception.Message}"); }
        }
    }
}
