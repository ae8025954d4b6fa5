/*
 * Parses a JSON rule set, checks each rule against the catalog's process keys, and compiles its
 * regexes once in the constructor, so each Match reuses them. Match normalises every page,
 * collects each rule's distinct values per eligible page, and turns each window whose distinct
 * count reaches the rule's minimum and passes the context regexes into a hit. The hits are then
 * reduced to one per rule and summed into support and oppose totals for each process. A trace per
 * rule is filled during every match, but only MatchWithDiagnostics returns the traces.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

namespace Brateria.Enterprise.SelectionListModel;

/// <summary>
/// One accepted additional-signal hit. Rule and category are hashed references.
/// </summary>
public sealed record AdditionalSignalHit(string RuleRef, string CategoryRef, int Page, string Effect, double Weight, string[] ProcessKeys);

/// <summary>
/// Additional-signal totals for one process; each rule counts once per document.
/// </summary>
public sealed record AdditionalSignalCandidate(string Label, double Support, double Oppose, int SupportRules, int OpposeRules, double StructuredSupport, int Categories);

/// <summary>
/// The additional signals found in one document. RuleDiagnostics is set only when diagnostics
/// were asked for.
/// </summary>
public sealed record AdditionalSignalEvidence(string Mode, AdditionalSignalHit[] Hits, AdditionalSignalCandidate[] Candidates)
{
    /// <summary>
    /// Match leaves this null even though it builds the same traces.
    /// </summary>
    public AdditionalSignalRuleDiagnostic[]? RuleDiagnostics { get; init; }
}

/// <summary>
/// additional-signals.json: local, NFKC-normalised page rules ("local-nfkc-signals-v1") that support
/// or oppose catalog processes. Detector "pattern" counts distinct pattern values in a page
/// window; detector "fieldLookup" finds a code after an anchor. Mode "features" feeds the hybrid
/// ranker; "audit" only reports.
/// </summary>
public sealed class AdditionalSignals
{
    /// <summary>
    /// The constructor accepts only Schema 1, Mode features or audit, and a non-empty rule list.
    /// </summary>
    private sealed class Configuration
    {
        public int Schema { get; set; }
        public string Mode { get; set; } = "";
        public List<Rule> Rules { get; set; } = [];
    }

    /// <summary>
    /// Properties missing from the file keep these defaults, so a rule without Detector is a
    /// pattern rule with a 200-character span, a one-page window and weight 1.
    /// </summary>
    private sealed class Rule
    {
        public string Id { get; set; } = "";
        public string Category { get; set; } = "";
        public string Detector { get; set; } = "pattern";
        public string? Pattern { get; set; }
        public string? Anchor { get; set; }
        public string? CodePattern { get; set; }
        /// <summary>
        /// Longest pattern match kept; for fieldLookup, the number of characters after the anchor
        /// that are searched for the code.
        /// </summary>
        public int MaximumSpan { get; set; } = 200;
        public int MinimumDistinctValues { get; set; } = 1;
        /// <summary>
        /// Page numbers per window from its start page: with 2, a window covers the start page and
        /// the next page number, if that page is eligible.
        /// </summary>
        public int WindowPages { get; set; } = 1;
        /// <summary>
        /// Empty means every supplied page is eligible; otherwise only the listed page numbers are.
        /// </summary>
        public List<int> Pages { get; set; } = [];
        /// <summary>
        /// Both are tested on the window's joined text: the required regex must match and the
        /// excluded one must not.
        /// </summary>
        public string? RequiredContext { get; set; }
        public string? ExcludedContext { get; set; }
        public List<string> ProcessKeys { get; set; } = [];
        public string Effect { get; set; } = "support";
        public double Weight { get; set; } = 1;
    }

    /// <summary>
    /// Regexes are null where the rule's text was blank. Hits and traces expose the hashed Ref and
    /// CategoryRef, not the raw id or category.
    /// </summary>
    private sealed record Compiled(Rule Rule, Regex? Pattern, Regex? Anchor, Regex? Code, Regex? Required, Regex? Excluded, string Ref, string CategoryRef);

    private static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant);
    private readonly Configuration configuration;
    private readonly Compiled[] rules;

    /// <summary>
    /// Hash of the raw bytes, so a formatting-only change to the file still gives a new hash.
    /// </summary>
    public string ConfigurationHash { get; }
    public string Mode => configuration.Mode;
    public int RuleCount => rules.Length;

    public AdditionalSignals(byte[] configurationBytes, byte[] catalogBytes)
    {
        ConfigurationHash = ModelJson.Hash(configurationBytes);
        configuration = JsonSerializer.Deserialize<Configuration>(configurationBytes, ModelJson.Options) ?? throw new InvalidDataException("INVALID_ADDITIONAL_SIGNALS");
        var catalog = JsonSerializer.Deserialize<SelectionListCatalog>(catalogBytes, ModelJson.Options) ?? throw new InvalidDataException("INVALID_ADDITIONAL_SIGNALS_CATALOG");
        // Process keys the rules may name. Matching is ordinal, so case must agree exactly.
        var keys = catalog.Processes.Select(p => p.ProcessKey).ToHashSet(StringComparer.Ordinal);
        if (configuration.Schema != 1 || configuration.Mode is not ("features" or "audit") || configuration.Rules is null || configuration.Rules.Count == 0)
            throw new InvalidDataException("INVALID_ADDITIONAL_SIGNALS");
        // ids.Add returns false for a repeated Id and so invalidates that rule; rules are checked
        // in file order, so the later duplicate is the one named.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        rules = configuration.Rules.Select(rule =>
        {
            // A Detector other than pattern or fieldLookup fails here. Pattern rules need only
            // Pattern, and fieldLookup rules need Anchor and CodePattern.
            var valid = rule is not null && !string.IsNullOrWhiteSpace(rule.Id) && ids.Add(rule.Id) && !string.IsNullOrWhiteSpace(rule.Category) &&
                rule.Effect is "support" or "oppose" && double.IsFinite(rule.Weight) && rule.Weight > 0 &&
                rule.MaximumSpan > 0 && rule.MinimumDistinctValues > 0 && rule.WindowPages > 0 && rule.Pages.All(p => p > 0) &&
                rule.ProcessKeys.Count > 0 && rule.ProcessKeys.All(keys.Contains) &&
                (rule.Detector == "pattern" ? !string.IsNullOrWhiteSpace(rule.Pattern)
                    : rule.Detector == "fieldLookup" && !string.IsNullOrWhiteSpace(rule.Anchor) && !string.IsNullOrWhiteSpace(rule.CodePattern));
            // The message carries the rule id, which is empty when the entry itself is null.
            if (!valid) throw new InvalidDataException($"INVALID_ADDITIONAL_SIGNAL_RULE: {rule?.Id}");
            // A bad regex makes construction throw ArgumentException, which is rethrown as
            // InvalidDataException naming the rule.
            try
            {
                return new Compiled(rule!, Compile(rule!.Pattern), Compile(rule.Anchor), Compile(rule.CodePattern), Compile(rule.RequiredContext), Compile(rule.ExcludedContext),
                    ModelJson.Hash(rule.Id), ModelJson.Hash(rule.Category));
            }
            catch (ArgumentException exception)
            {
                throw new InvalidDataException($"INVALID_ADDITIONAL_SIGNAL_PATTERN: {rule!.Id}", exception);
            }
        }).ToArray();
    }

    /// <summary>
    /// Both entry points run the same matching and fill the traces; they differ only in whether
    /// RuleDiagnostics is returned.
    /// </summary>
    public AdditionalSignalEvidence Match(IReadOnlyDictionary<int, string> pages) => MatchCore(pages, diagnostics: false);

    public AdditionalSignalEvidence MatchWithDiagnostics(IReadOnlyDictionary<int, string> pages) => MatchCore(pages, diagnostics: true);

    /// <summary>
    /// A blank pattern becomes null, so its check is skipped. Matching ignores case, uses the
    /// non-backtracking engine, and throws RegexMatchTimeoutException when a call exceeds 250 ms.
    /// </summary>
    private static Regex? Compile(string? pattern) => string.IsNullOrWhiteSpace(pattern) ? null
        : new Regex(pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(250));

    /// <summary>
    /// Null becomes empty. Example: "Ａ１\t\n B" becomes "a1 b", because NFKC folds the full-width
    /// forms, the whitespace run becomes one space, the ends are trimmed and the case is lowered.
    /// </summary>
    private static string Normalize(string? text) => Spaces.Replace((text ?? "").Normalize(NormalizationForm.FormKC), " ").Trim().ToLowerInvariant();

    private AdditionalSignalEvidence MatchCore(IReadOnlyDictionary<int, string> pages, bool diagnostics)
    {
        // Page numbers start at 1; a zero or negative key fails the whole match.
        if (pages.Keys.Any(p => p < 1)) throw new InvalidDataException("INVALID_PHYSICAL_PAGE_NUMBER");
        // Sorting by page number keeps window order and the joined context text in page order.
        var normalized = pages.OrderBy(p => p.Key).ToDictionary(p => p.Key, p => Normalize(p.Value));
        var hits = new List<AdditionalSignalHit>();
        var traces = new List<AdditionalSignalRuleDiagnostic>();
        foreach (var rule in rules)
        {
            // A trace is built for every rule whether or not diagnostics were asked for.
            var trace = new AdditionalSignalRuleDiagnostic { RuleRef = rule.Ref, CategoryRef = rule.CategoryRef, DetectorKind = rule.Rule.Detector };
            traces.Add(trace);
            trace.SuppliedPages = normalized.Count;
            var eligible = normalized.Where(p => rule.Rule.Pages.Count == 0 || rule.Rule.Pages.Contains(p.Key)).ToArray();
            trace.EligiblePages = eligible.Length;
            trace.NonemptyEligiblePages = eligible.Count(p => p.Value.Length > 0);
            try
            {
                // Distinct values found on each eligible page.
                var values = eligible.ToDictionary(p => p.Key, p => Values(rule, p.Value, trace));
                // Every eligible page starts a window of the eligible pages numbered from start up
                // to, but not including, start + WindowPages, so gaps in the numbering shrink it.
                // Example: eligible pages 1, 2 and 5 with WindowPages 2 give the windows {1,2},
                // {2} and {5}.
                foreach (var start in eligible.Select(p => p.Key))
                {
                    var window = eligible.Where(p => p.Key >= start && p.Key < start + rule.Rule.WindowPages).ToArray();
                    // Values are also deduplicated across the window, so the same code on two
                    // pages counts once.
                    var distinct = window.SelectMany(p => values[p.Key]).Distinct(StringComparer.Ordinal).Count();
                    trace.WindowStartsEvaluated++;
                    trace.MaximumDistinctValuesInWindow = Math.Max(trace.MaximumDistinctValuesInWindow, distinct);
                    // A window with no values is skipped and not counted as insufficient.
                    if (distinct == 0) continue;
                    if (distinct < rule.Rule.MinimumDistinctValues) { trace.InsufficientDistinctWindows++; continue; }
                    // The context regexes see the normalised pages joined by single spaces, not
                    // the original text.
                    var text = string.Join(" ", window.Select(p => p.Value));
                    trace.ContextChecks++;
                    if (rule.Required is not null && !rule.Required.IsMatch(text)) { trace.RequiredContextRejected++; continue; }
                    if (rule.Excluded is not null && rule.Excluded.IsMatch(text)) { trace.ExcludedContextRejected++; continue; }
                    trace.AcceptedWindows++;
                    // Each accepted window adds a hit at its start page, so one rule can add
                    // several hits here.
                    hits.Add(new AdditionalSignalHit(rule.Ref, rule.CategoryRef, start, rule.Rule.Effect, rule.Rule.Weight, rule.Rule.ProcessKeys.Order(StringComparer.Ordinal).ToArray()));
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // A rule that runs too long contributes nothing for this document.
                hits.RemoveAll(h => h.RuleRef == rule.Ref);
            }
            // Counts the rule's distinct process keys only if one of its hits survived the timeout
            // cleanup.
            if (hits.Any(h => h.RuleRef == rule.Ref)) trace.MatchedProcesses = rule.Rule.ProcessKeys.Distinct(StringComparer.Ordinal).Count();
        }
        // Each rule counts once per document for each process, with its weight.
        var perRule = hits.GroupBy(h => h.RuleRef).Select(g => g.First()).ToArray();
        // Lets support from fieldLookup rules be summed separately as StructuredSupport.
        var detectors = rules.ToDictionary(r => r.Ref, r => r.Rule.Detector, StringComparer.Ordinal);
        // Example: for process P, a support pattern rule (weight 2, category A), a support
        // fieldLookup rule (weight 1, category B) and an oppose rule (weight 0.5) give Support 3,
        // Oppose 0.5, SupportRules 2, OpposeRules 1, StructuredSupport 1 and Categories 2. The
        // candidates are sorted by process key.
        var candidates = perRule.SelectMany(h => h.ProcessKeys.Select(k => (Key: k, Hit: h)))
            .GroupBy(x => x.Key, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new AdditionalSignalCandidate(g.Key,
                g.Where(x => x.Hit.Effect == "support").Sum(x => x.Hit.Weight),
                g.Where(x => x.Hit.Effect == "oppose").Sum(x => x.Hit.Weight),
                g.Count(x => x.Hit.Effect == "support"),
                g.Count(x => x.Hit.Effect == "oppose"),
                g.Where(x => x.Hit.Effect == "support" && detectors[x.Hit.RuleRef] == "fieldLookup").Sum(x => x.Hit.Weight),
                g.Where(x => x.Hit.Effect == "support").Select(x => x.Hit.CategoryRef).Distinct(StringComparer.Ordinal).Count()))
            .ToArray();
        // Hits keeps every accepted window, possibly several per rule, while Candidates count each
        // rule once.
        return new AdditionalSignalEvidence(Mode, hits.ToArray(), candidates) { RuleDiagnostics = diagnostics ? traces.ToArray() : null };
    }

    /// <summary>
    /// Returns the distinct values one rule finds on one normalised page and updates that rule's
    /// trace counters. An empty page returns nothing and leaves the counters untouched.
    /// </summary>
    private static string[] Values(Compiled rule, string text, AdditionalSignalRuleDiagnostic trace)
    {
        var values = new List<string>();
        if (text.Length == 0) return [];
        // Pattern is null only where validation allowed it, which is for fieldLookup rules, so the
        // else branch always has an Anchor and a Code.
        if (rule.Pattern is not null)
        {
            foreach (Match match in rule.Pattern.Matches(text))
            {
                trace.PatternMatches++;
                // A match longer than MaximumSpan is dropped, not truncated.
                if (match.Length > rule.Rule.MaximumSpan) { trace.MatchesOverMaximumSpan++; continue; }
                values.Add(match.Value);
            }
        }
        else
        {
            foreach (Match anchor in rule.Anchor!.Matches(text))
            {
                trace.FieldAnchorMatches++;
                // Example: an anchor ending at index 10 on a 50-character page with span 200 gives
                // the 40 characters from index 10 onward.
                var start = anchor.Index + anchor.Length;
                var window = text.Substring(start, Math.Min(rule.Rule.MaximumSpan, text.Length - start));
                // Only the first code match after each anchor is kept.
                var code = rule.Code!.Match(window);
                if (code.Success) { trace.FieldCodeMatches++; values.Add(code.Value); }
                else trace.FieldWindowsWithoutCode++;
            }
        }
        // Because the text was lower-cased earlier, values that differed only in case are already
        // equal here.
        var distinct = values.Distinct(StringComparer.Ordinal).ToArray();
        trace.MaximumDistinctValuesOnPage = Math.Max(trace.MaximumDistinctValuesOnPage, distinct.Length);
        return distinct;
    }
}
