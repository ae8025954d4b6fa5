/*
 * Recognizes a document's work process (a subprocess under a parent process) from page text using
 * a catalog, and scores those recognitions against labelled expectations.
 * WorkProcessCatalogMatcher loads and validates a catalog, and can check it against a canonical
 * catalog. Recognize scans pages under one parent and returns Resolved, Ambiguous or another
 * status. WorkProcessEvaluation.Compare runs the model's catalog recognizer and optional ranked
 * recognizer on both the predicted and the expected parent. Summary turns many such comparisons
 * into precision, coverage and confusion figures per recognizer and parent source.
 */
using System.Text.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

namespace Brateria.Enterprise.SelectionListModel;

/// <summary>
/// Compare builds four recognitions per row; the ranked pair is null when the model has no
/// RankedWorkProcesses, and Summary then leaves those rows out of the ranked blocks.
/// </summary>
public static class WorkProcessEvaluation
{
    /// <summary>
    /// Product comparison is catalog/no-golden-process against ranker/golden-process.
    /// </summary>
    public static WorkProcessComparison Compare(ModelSnapshot model, string predictedParent,
        string expectedParent, string expectedWork, IReadOnlyDictionary<int, string> pages) => new(
        expectedParent, predictedParent, expectedWork,
        model.WorkProcesses.Recognize(predictedParent, pages),
        model.WorkProcesses.Recognize(expectedParent, pages),
        model.RankedWorkProcesses?.Recognize(predictedParent, pages),
        model.RankedWorkProcesses?.Recognize(expectedParent, pages));

    public static object Summary(IEnumerable<WorkProcessComparison> comparisons)
    {
        // Rows with no expected work label are dropped first, so every ratio counts labelled rows
        // only.
        var rows = comparisons.Where(r => !string.IsNullOrWhiteSpace(r.ExpectedWork)).ToArray();

        // Returns null rather than dividing by zero, so an empty group reports null instead of
        // NaN.
        static double? Ratio(int numerator, int denominator) =>
            denominator == 0 ? null : (double)numerator / denominator;

        // With oracle true, every parent counts as correct, because those recognitions were run on
        // the expected parent.
        object Metrics(Func<WorkProcessComparison, WorkProcessRecognition?> select, bool oracle)
        {
            // Rows whose selected recognition is null are excluded, so evaluated can be empty and
            // is reported as false.
            var evaluated = rows.Where(r => select(r) != null).ToArray();

            bool ParentCorrect(WorkProcessComparison r) => oracle || r.ExpectedParent == r.PredictedParent;
            bool Resolved(WorkProcessComparison r) => select(r)!.Status == "Resolved";
            var resolved = evaluated.Count(Resolved);
            // A row is strictly correct only with a correct parent, status Resolved and its single
            // candidate equal to the expected work. For example, 10 evaluated rows, 6 resolved and
            // 4 strictly correct give overall 0.4, when-covered about 0.667 and coverage 0.6.
            var strictCorrect = evaluated.Count(r => ParentCorrect(r)
                && Resolved(r) && select(r)!.Candidates.Single().Key == r.ExpectedWork);
            var parentCorrect = evaluated.Count(ParentCorrect);
            var parentResolved = evaluated.Count(r => ParentCorrect(r) && Resolved(r));

            // The top-three ratio is computed only if some row used method "RankedCatalog",
            // otherwise null. The confusion table labels unresolved rows "__Status__" and sorts
            // them by count, then ordinally by expected and predicted key.
            return new

            {
                evaluated = evaluated.Length > 0,
                evaluated_rows = evaluated.Length,
                resolved_rows = resolved,
                strict_correct = strictCorrect,
                strict_precision_overall = Ratio(strictCorrect, evaluated.Length),
                strict_precision_when_covered = Ratio(strictCorrect, resolved),
                strict_coverage = Ratio(resolved, evaluated.Length),
                parent_correct_rows = parentCorrect,
                strict_precision_given_parent = Ratio(strictCorrect, parentCorrect),
                strict_precision_when_covered_given_parent = Ratio(strictCorrect, parentResolved),
                strict_coverage_given_parent = Ratio(parentResolved, parentCorrect),
                ranked_top3_contains = evaluated.Any(r => select(r)!.Method == "RankedCatalog")
                    ? Ratio(evaluated.Count(r => ParentCorrect(r)
                        && select(r)!.RankedCandidates.Any(c => c.Key == r.ExpectedWork)), evaluated.Length)
                    : null,
                statuses = evaluated.GroupBy(r => select(r)!.Status)
                    .OrderBy(g => g.Key).ToDictionary(g => g.Key, g => g.Count()),
                confusion = evaluated.GroupBy(r => (Expected: r.ExpectedWork, Predicted: Resolved(r)
                        ? select(r)!.Candidates.Single().Key : "__" + select(r)!.Status + "__"))
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Expected, StringComparer.Ordinal)
                    .ThenBy(g => g.Key.Predicted, StringComparer.Ordinal)
                    .Select(g => new { expected_work = g.Key.Expected, predicted = g.Key.Predicted, count = g.Count() })
                    .ToArray()
            };
        }

        return new
        {
            catalog_no_golden = Metrics(r => r.Catalog, false),
            ranked_no_golden = Metrics(r => r.Ranked, false),
            catalog_golden_parent = Metrics(r => r.CatalogOracle, true),
            ranked_golden_parent = Metrics(r => r.RankedOracle, true),
            golden_labels_in_recognition = false,
            note = "Same document pages and main predictions. Golden-parent evaluation is diagnostic only; no labels enter production recognition. Catalog has no ranked top three."
        };
    }
}

/// <summary>
/// Product work-process result. The text at Key is the operator-facing choice;
/// SourceRecordId is provenance only and is never derived from that choice.
/// </summary>
public sealed record WorkProcessSuggestion(string Key, string SourceRecordId, string Name);

/// <summary>
/// Candidates holds one entry when Status is "Resolved", which Summary relies on when it calls
/// Single().
/// </summary>
public sealed record WorkProcessRecognition(
    string Status, WorkProcessSuggestion[] Candidates)
{
    /// <summary>
    /// Shared instance marking recognition as switched off, with Method "Off" instead of the
    /// default "Catalog".
    /// </summary>
    public static WorkProcessRecognition Disabled { get; } =
        new("Disabled", []) { Method = "Off" };
    public string Method { get; init; } = "Catalog";
    public string Reason { get; init; } = "";
    public double? Score { get; init; }
    public double? Margin { get; init; }
    public RankedWorkProcessCandidate[] RankedCandidates { get; init; } = [];
    public WorkProcessRuleEvidence[] Evidence { get; init; } = [];
}

/// <summary>
/// Resolves configured subprocess evidence only under its parent.
/// </summary>
public sealed class WorkProcessCatalogMatcher
{
    private readonly SelectionListCatalog catalog;
    /// <summary>
    /// Parents keyed ordinally by ProcessKey; ToDictionary throws if two processes share a key.
    /// </summary>
    private readonly Dictionary<string, SelectionListProcess> parents;

    /// <summary>
    /// Throws InvalidDataException if the JSON deserializes to null or validation reports errors,
    /// all joined into one message.
    /// </summary>
    public WorkProcessCatalogMatcher(byte[] catalogBytes, byte[]? canonicalCatalogBytes = null)
    {
        catalog = JsonSerializer.Deserialize<SelectionListCatalog>(catalogBytes, ModelJson.Options)
            ?? throw new InvalidDataException("INVALID_WORK_PROCESS_CATALOG");
        var errors = SelectionListCatalogLoader.Validate(catalog);
        if (errors.Count > 0) throw new InvalidDataException(
            "INVALID_WORK_PROCESS_CATALOG: " + string.Join("; ", errors));
        parents = catalog.Processes.ToDictionary(p => p.ProcessKey, StringComparer.Ordinal);

        // One tab-joined parent/subprocess/source-record triple per subprocess, sorted ordinally,
        // so order in the file does not matter but any change to a key or ID does; names and other
        // fields may differ.
        string[] Identity(SelectionListCatalog value) => [.. value.Processes
            .SelectMany(p => p.Subprocesses.Select(s => $"{p.ProcessKey}\t{s.SubprocessKey}\t{s.SourceRecordId}"))
            .Order(StringComparer.Ordinal)];
        if (canonicalCatalogBytes != null)
        {
            var canonical = JsonSerializer.Deserialize<SelectionListCatalog>(canonicalCatalogBytes, ModelJson.Options);
            if (!Identity(catalog).SequenceEqual(Identity(canonical!), StringComparer.Ordinal))
                throw new InvalidDataException("Matching catalog work process identities differ from the model catalog. " +
                    "Keep parent keys, work process keys and source record IDs unchanged.");
        }
    }

    /// <summary>
    /// Returns status and candidates only; Method stays the default "Catalog".
    /// </summary>
    public WorkProcessRecognition Recognize(string? parentKey, IReadOnlyDictionary<int, string> pages)
    {
        string Normalize(string text) => SelectionListMatcher.NormalizeForMatch(text, catalog.Normalization);
        // An unknown or null parent yields InsufficientEvidence rather than an error.
        if (parentKey == null || !parents.TryGetValue(parentKey, out var parent))
            return new("InsufficientEvidence", []);
        if (parent.Subprocesses.Count == 0) return new("NotConfigured", []);
        var resolver = new SelectionListSubprocessResolver(Normalize);
        var found = new Dictionary<string, SelectionListSubprocess>(StringComparer.Ordinal);
        // Pages go in ascending key order, and each is resolved alone with a fresh evidence map,
        // so evidence is never combined across pages.
        foreach (var page in pages.OrderBy(p => p.Key))
        {
            var evidence = new Dictionary<string, string>();
            // Keys 3 and below, including zero or negatives, get their own "page{n}" slot; all
            // later pages use "remaining".
            var key = page.Key <= 3 ? $"page{page.Key}" : "remaining";
            evidence[key] = Normalize(page.Value);
            var hit = resolver.Resolve(new SelectionListCandidate { Process = parent }, evidence,
                configuredParent: true);
            // A subprocess found on several pages is kept once, by key.
            foreach (var subprocess in hit.Subprocesses)
                found[subprocess.SubprocessKey] = subprocess;
        }
        // Ordinal key order keeps candidate order stable; a null SourceRecordId becomes "".
        var suggestions = found.Values.OrderBy(c => c.SubprocessKey, StringComparer.Ordinal)
            .Select(c => new WorkProcessSuggestion(
                c.SubprocessKey, c.SourceRecordId ?? "", c.Name))
            .ToArray();
        // Zero distinct subprocesses gives InsufficientEvidence, one gives Resolved, two or more
        // give Ambiguous.
        return new(suggestions.Length == 0 ? "InsufficientEvidence"
            : suggestions.Length == 1 ? "Resolved" : "Ambiguous", suggestions);
    }
}
