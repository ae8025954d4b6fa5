using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.SelectionListBuilder;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;

/// <summary>
/// One executed document with its golden row. The suggested (top-1) process counts as the
/// prediction; no suggestion counts as the unmatched label. Process keys compare ignoring case.
/// </summary>
public sealed class SelectionListEvaluationRow
{
    public SelectionListLocatorResult Actual { get; init; }
    public SelectionListGoldenRow Golden { get; init; }

    /// <summary>
    /// A document with no suggestion is predicted as DatasetStore.UnknownLabel. Unmatched documents
    /// therefore form a class of their own in the per-class figures and the confusion matrix.
    /// </summary>
    public string Predicted => Actual.SuggestedProcessKey ?? DatasetStore.UnknownLabel;
    /// <summary>
    /// An ignored golden row never counts as correct, whatever was predicted.
    /// </summary>
    public bool ProcessCorrect => !Golden.Ignore && string.Equals(Golden.ExpectedProcessKey, Predicted, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// This counts as an automatic match only when the status says so and a process key was
    /// actually set.
    /// </summary>
    public bool AutoMatch => Actual.DecisionStatus == SelectionListDecisionStatus.AutoMatch && Actual.ProcessKey is not null;
    /// <summary>
    /// This compares the automatically matched ProcessKey, not the suggested key that Predicted
    /// uses.
    /// </summary>
    public bool CorrectAutoMatch => AutoMatch && string.Equals(Golden.ExpectedProcessKey, Actual.ProcessKey, StringComparison.OrdinalIgnoreCase);
    public bool TopThreeCorrect => ProcessCorrect || Actual.TopThreeProcessKeys.Contains(Golden.ExpectedProcessKey, StringComparer.OrdinalIgnoreCase);
}

public sealed record SelectionListClassEvaluation(string ProcessKey, int Support, int TopOneCorrect, double Precision, double Recall, double F1,
    int AutoMatchPredictions, double AutoMatchPrecision, double AutoMatchCoverage);

public sealed record SelectionListConfusionCell(string ExpectedProcessKey, string ActualProcessKey, int Count);

/// <summary>
/// Accuracy, automatic-match precision and coverage, top three, macro F1 and the per-class and
/// confusion counts over the rows whose golden label is not ignored. A zero denominator gives 0.
/// </summary>
public sealed class SelectionListEvaluationSummary
{
    public int Count { get; init; }
    public int ProcessCorrectCount { get; init; }
    public double ProcessAccuracy { get; init; }
    public int AutoMatchCount { get; init; }
    public int CorrectAutoMatchCount { get; init; }
    /// <summary>
    /// This is correct automatic matches over all rows. AutoMatchPrecision differs because it
    /// divides by the automatic matches only.
    /// </summary>
    public double CorrectAutoMatchRate { get; init; }
    public double AutoMatchPrecision { get; init; }
    public double AutoMatchCoverage { get; init; }
    public double TopThreeAccuracy { get; init; }
    public double MacroF1 { get; init; }
    /// <summary>Rows with an expected valuation rule, and how many got that rule.</summary>
    public int ValuationCount { get; init; }
    public int ValuationCorrectCount { get; init; }
    public double ValuationAccuracy { get; init; }
    /// <summary>Rows with expected subprocesses, and how many got exactly those.</summary>
    public int SubprocessCount { get; init; }
    public int SubprocessCorrectCount { get; init; }
    public double SubprocessAccuracy { get; init; }
    public IReadOnlyList<SelectionListClassEvaluation> PerClass { get; init; } = [];
    public IReadOnlyList<SelectionListConfusionCell> ConfusionMatrix { get; init; } = [];

    public static SelectionListEvaluationSummary Calculate(IEnumerable<SelectionListEvaluationRow> evaluationRows)
    {
        // Ignored rows are dropped here, so every count and ratio below covers only the remaining
        // rows.
        var rows = evaluationRows.Where(row => !row.Golden.Ignore).ToList();
        // A zero denominator gives 0 rather than NaN, so empty groups report 0.
        static double Ratio(int n, int d) => d == 0 ? 0 : (double)n / d;
        static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        // The labels are the expected keys and the predictions together. They are merged ignoring
        // case, keeping the first spelling met, and sorted ordinally. Expected keys are taken as
        // non-null.
        var perClass = rows.Select(row => row.Golden.ExpectedProcessKey!).Concat(rows.Select(row => row.Predicted))
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal).Select(label =>
            {
                // Example: support 4, predicted 5 and correct 3 give precision 0.6, recall 0.75
                // and F1 6/9 ≈ 0.667. 2c/(s+p) equals the usual harmonic mean of precision and
                // recall.
                int support = rows.Count(row => Same(row.Golden.ExpectedProcessKey, label)), predicted = rows.Count(row => Same(row.Predicted, label));
                int correct = rows.Count(row => row.ProcessCorrect && Same(row.Predicted, label));
                // Automatic precision is the correct automatic matches to this label over all
                // automatic matches to it. Automatic coverage is the rows expecting this label
                // that were matched automatically, to any process, over its support.
                int autoMatches = rows.Count(row => row.AutoMatch && Same(row.Actual.ProcessKey, label));
                return new SelectionListClassEvaluation(label, support, correct, Ratio(correct, predicted), Ratio(correct, support), Ratio(2 * correct, support + predicted),
                    autoMatches, Ratio(rows.Count(row => row.CorrectAutoMatch && Same(row.Actual.ProcessKey, label)), autoMatches),
                    Ratio(rows.Count(row => row.AutoMatch && Same(row.Golden.ExpectedProcessKey, label)), support));
            }).ToList();
        // Only rows with an expected valuation rule are scored. An empty rule id means the rule is
        // not checked.
        var valuations = rows.Where(row => !string.IsNullOrEmpty(row.Golden.ExpectedValuationRuleId)).ToList();
        var subprocesses = rows.Where(row => row.Golden.ExpectedSubprocessKeys.Count > 0).ToList();
        int valuationCorrect = valuations.Count(row => Same(row.Golden.ExpectedValuationRuleId, row.Actual.ValuationRuleId));
        // The actual subprocesses arrive as one '|'-separated string. Entries are trimmed, empties
        // are dropped, and the result is compared as a set ignoring case, so "A| b |a" matches
        // {"a", "B"}. A null string is an empty set, which never matches, since these rows expect
        // at least one key.
        int subprocessCorrect = subprocesses.Count(row => (row.Actual.SubprocessKeys ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(row.Golden.ExpectedSubprocessKeys));
        int autoMatchCount = rows.Count(row => row.AutoMatch), correctAutoMatch = rows.Count(row => row.CorrectAutoMatch), processCorrect = rows.Count(row => row.ProcessCorrect);
        return new SelectionListEvaluationSummary
        {
            Count = rows.Count,
            ProcessCorrectCount = processCorrect,
            ProcessAccuracy = Ratio(processCorrect, rows.Count),
            AutoMatchCount = autoMatchCount,
            CorrectAutoMatchCount = correctAutoMatch,
            CorrectAutoMatchRate = Ratio(correctAutoMatch, rows.Count),
            AutoMatchPrecision = Ratio(correctAutoMatch, autoMatchCount),
            AutoMatchCoverage = Ratio(autoMatchCount, rows.Count),
            TopThreeAccuracy = Ratio(rows.Count(row => row.TopThreeCorrect), rows.Count),
            MacroF1 = perClass.Count == 0 ? 0 : perClass.Average(item => item.F1),
            ValuationCount = valuations.Count,
            ValuationCorrectCount = valuationCorrect,
            ValuationAccuracy = Ratio(valuationCorrect, valuations.Count),
            SubprocessCount = subprocesses.Count,
            SubprocessCorrectCount = subprocessCorrect,
            SubprocessAccuracy = Ratio(subprocessCorrect, subprocesses.Count),
            PerClass = perClass,
            ConfusionMatrix = rows.GroupBy(row => (Expected: row.Golden.ExpectedProcessKey!, row.Predicted))
                .OrderBy(group => group.Key.Expected, StringComparer.Ordinal).ThenBy(group => group.Key.Predicted, StringComparer.Ordinal)
                .Select(group => new SelectionListConfusionCell(group.Key.Expected, group.Key.Predicted, group.Count())).ToList(),
        };
    }
}
