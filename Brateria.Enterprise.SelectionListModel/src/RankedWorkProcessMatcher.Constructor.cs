/*
 * Builds a RankedWorkProcessMatcher from rule and catalog bytes. The rules are read with strict
 * options and the catalog with the shared model options. The constructor then validates the rule
 * header and records each catalog process's work processes in parents. Next it compiles each
 * rule's pattern and exclusions and groups the compiled rules by parent in parentRules. Any
 * failure raises InvalidDataException, naming the rule id when a single rule is at fault.
 */
using System.Text.Json;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

namespace Brateria.Enterprise.SelectionListModel;

public sealed partial class RankedWorkProcessMatcher
{
    /// <summary>
    /// Loads and checks the rules against the catalog: every rule names a catalog process and only
    /// work processes of that process. ConfigurationHash is the SHA-256 of the rule bytes.
    /// </summary>
    public RankedWorkProcessMatcher(byte[] rulesBytes, byte[] catalogBytes)
    {
        // The hash is taken from the raw bytes before parsing, so formatting changes alter it.
        ConfigurationHash = ModelJson.Hash(rulesBytes);
        configuration = JsonSerializer.Deserialize<WorkProcessRules>(rulesBytes, StrictJson) ?? throw new InvalidDataException("INVALID_WORK_PROCESS_RULES");
        var catalog = JsonSerializer.Deserialize<SelectionListCatalog>(catalogBytes, ModelJson.Options) ?? throw new InvalidDataException("INVALID_WORK_PROCESS_CATALOG");
        // MinimumScore must be finite and above zero, and MinimumMargin finite and not negative.
        if (configuration.Schema != 1 || configuration.Algorithm != Algorithm || string.IsNullOrWhiteSpace(configuration.Version) ||
            !double.IsFinite(configuration.MinimumScore) || configuration.MinimumScore <= 0 ||
            !double.IsFinite(configuration.MinimumMargin) || configuration.MinimumMargin < 0 || configuration.Rules is null)
            throw new InvalidDataException("INVALID_WORK_PROCESS_RULES");
        // Parents are registered before the rules are checked, because each rule's ProcessKey is
        // looked up here.
        foreach (var process in catalog.Processes)
            parents.Add(process.ProcessKey, process.Subprocesses.ToArray());
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var compiled = new List<CompiledRule>();
        foreach (var rule in configuration.Rules)
        {
            // ids.Add runs only after the null check, and a second rule with the same id fails.
            // Weight must lie in [-3, 3] without 0, and every WorkProcessKey must be a work
            // process of that rule's own process.
            if (rule is null || string.IsNullOrWhiteSpace(rule.Id) || !ids.Add(rule.Id) || string.IsNullOrWhiteSpace(rule.Family) ||
                string.IsNullOrWhiteSpace(rule.Pattern) || !double.IsFinite(rule.Weight) || rule.Weight == 0 || Math.Abs(rule.Weight) > 3 ||
                !parents.TryGetValue(rule.ProcessKey, out var subprocesses) || rule.WorkProcessKeys.Count == 0 ||
                rule.WorkProcessKeys.Any(key => !subprocesses.Any(s => s.SubprocessKey == key)))
                throw new InvalidDataException($"INVALID_WORK_PROCESS_RULE: {rule?.Id}");
            try
            {
                compiled.Add(new CompiledRule(rule, Compile(rule.Pattern), rule.Exclusions.Select(Compile).ToArray(), rule.Id, rule.Family, rule.Weight));
            }
            catch (ArgumentException exception)
            {
                // A pattern or exclusion that fails to compile with an ArgumentException is
                // reported under the rule's id.
                throw new InvalidDataException($"INVALID_WORK_PROCESS_RULE_PATTERN: {rule.Id}", exception);
            }
        }
        // Every catalog process gets an entry, empty when no rule names it; rules keep their file
        // order.
        foreach (var parent in parents.Keys)
            parentRules[parent] = compiled.Where(r => r.Rule.ProcessKey == parent).ToArray();
    }
}
