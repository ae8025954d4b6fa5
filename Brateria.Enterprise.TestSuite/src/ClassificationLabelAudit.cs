/*
 * Audits benchmark predictions for documents whose expected label may be wrong, and changes no
 * labels. Audit keeps every "incoming" record plus the "probe" records from the last cycle of each
 * variant, scenario and seed. It groups them by variant, path and expected label, and
 * BuildCandidate turns a group into a candidate only when enough records agree on one alternate
 * label. The audit record holds the candidates and their counts, with high-severity candidates
 * first.
 */
namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// A label-quality candidate whose alternate label is suggested across several prediction streams.
/// </summary>
public sealed record ClassificationLabelQualityCandidate(
    string Variant,
    string RelativePath,
    string ExpectedLabel,
    string AlternateLabel,
    int AgreeingObservations,
    int TotalObservations,
    double AgreementRate,
    string Severity,
    IReadOnlyList<string> Streams);

/// <summary>
/// The label-quality audit over the incoming and final-probe predictions of one benchmark result.
/// </summary>
public sealed record ClassificationLabelQualityAudit(
    string Method,
    int EvaluatedDocuments,
    int CandidateCount,
    int HighSeverityCount,
    IReadOnlyList<ClassificationLabelQualityCandidate> Candidates);

/// <summary>
/// Builds the review audit, flagging documents where the lexical suggestion and the
/// classifier's top label agree on an alternate label. It does not change labels.
/// </summary>
public static class ClassificationLabelQualityAuditor
{
    /// <summary>
    /// A candidate needs at least two agreeing records by default, and at least half of its group's
    /// records must agree.
    /// </summary>
    public const int DefaultMinimumAgreeingObservations = 2;
    public const double DefaultMinimumAgreementRate = 0.5;

    public static ClassificationLabelQualityAudit Audit(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        int minimumAgreeingObservations = DefaultMinimumAgreeingObservations,
        double minimumAgreementRate = DefaultMinimumAgreementRate)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        if (minimumAgreeingObservations < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumAgreeingObservations));
        }
        // The rate is compared with agreeing/total, which lies in [0, 1]; a threshold above 1
        // could never be met, so only (0, 1] is accepted.
        if (minimumAgreementRate <= 0 || minimumAgreementRate > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumAgreementRate));
        }

        var selection = SelectIncomingAndFinalProbe(predictions);
        // High-severity candidates sort first, then higher rate, then more agreeing records. The
        // ordinal label and path keys keep ties in a stable order.
        var candidates = selection
            .GroupBy(item => (item.Variant, item.RelativePath, item.ExpectedLabel))
            .Select(group => BuildCandidate(group, minimumAgreeingObservations, minimumAgreementRate))
            .Where(item => item is not null)
            .Cast<ClassificationLabelQualityCandidate>()
            .OrderByDescending(item => item.Severity.Equals("high", StringComparison.Ordinal))
            .ThenByDescending(item => item.AgreementRate)
            .ThenByDescending(item => item.AgreeingObservations)
            .ThenBy(item => item.ExpectedLabel, StringComparer.Ordinal)
            .ThenBy(item => item.RelativePath, StringComparer.Ordinal)
            .ToArray();

        // EvaluatedDocuments counts every distinct group in the selection, including groups that
        // produced no candidate.
        return new ClassificationLabelQualityAudit(
            Method: "adaptive-lexical-and-classlocator-agree-on-alternate; incoming-plus-final-probe-only; manual-review-required",
            EvaluatedDocuments: selection.Select(item => (item.Variant, item.RelativePath, item.ExpectedLabel)).Distinct().Count(),
            CandidateCount: candidates.Length,
            HighSeverityCount: candidates.Count(item => item.Severity.Equals("high", StringComparison.Ordinal)),
            Candidates: candidates);
    }

    private static BenchmarkPredictionRecord[] SelectIncomingAndFinalProbe(IReadOnlyList<BenchmarkPredictionRecord> predictions)
    {
        IEnumerable<BenchmarkPredictionRecord> incoming = predictions
            .Where(item => item.Set.Equals("incoming", StringComparison.OrdinalIgnoreCase));
        IEnumerable<BenchmarkPredictionRecord> finalProbe = predictions
            .Where(item => item.Set.Equals("probe", StringComparison.OrdinalIgnoreCase))
            .GroupBy(item => (item.Variant, item.Scenario, item.Seed))
            .SelectMany(group =>
            {
                // The maximum cycle is taken per variant, scenario and seed, and every record at
                // that cycle is kept.
                int finalCycle = group.Max(item => item.Cycle);
                return group.Where(item => item.Cycle == finalCycle);
            });

        return incoming.Concat(finalProbe).ToArray();
    }

    private static ClassificationLabelQualityCandidate? BuildCandidate(
        IGrouping<(string Variant, string RelativePath, string ExpectedLabel), BenchmarkPredictionRecord> group,
        int minimumAgreeingObservations,
        double minimumAgreementRate)
    {
        BenchmarkPredictionRecord[] observations = group.ToArray();
        // A record votes only when the classifier was used and its top label is not blank. Its
        // lexical suggestion must also equal that top label and differ from the expected label,
        // all ignoring case. The label with the most votes wins, and ties go to the label that
        // sorts first ignoring case. Label keeps the casing of the first record in its group.
        var suggestion = observations
            .Where(item => item.Components.ClassifierUsed
                && !string.IsNullOrWhiteSpace(item.Components.ClassifierTopLabel)
                && item.LexicalSuggestedLabel.Equals(item.Components.ClassifierTopLabel, StringComparison.OrdinalIgnoreCase)
                && !item.LexicalSuggestedLabel.Equals(item.ExpectedLabel, StringComparison.OrdinalIgnoreCase))
            .GroupBy(item => item.LexicalSuggestedLabel, StringComparer.OrdinalIgnoreCase)
            .Select(items => new
            {
                Label = items.First().LexicalSuggestedLabel,
                Observations = items.ToArray()
            })
            .OrderByDescending(item => item.Observations.Length)
            .ThenBy(item => item.Label, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        // Groups with no vote or too few votes return null, and Audit filters those out.
        if (suggestion is null || suggestion.Observations.Length < minimumAgreeingObservations)
        {
            return null;
        }

        // The denominator is every record in the group, including records that did not vote: 3
        // votes among 4 records gives 0.75, which passes the default of 0.5.
        double agreementRate = suggestion.Observations.Length / (double)observations.Length;
        if (agreementRate < minimumAgreementRate)
        {
            return null;
        }

        // Each stream is described as scenario/seed/set/cycle-N. Duplicates are dropped and the
        // list is sorted ordinally.
        string[] streams = suggestion.Observations
            .Select(item => $"{item.Scenario}/{item.Seed}/{item.Set}/cycle-{item.Cycle}")
            .Distinct(StringComparer.Ordinal)
            .OrderBy(item => item, StringComparer.Ordinal)
            .ToArray();

        // Severity is "high" only at a rate of 0.95 or more with at least three votes. For
        // example, 19 of 20 gives 0.95 and is high, while 2 of 2 is only "review".
        return new ClassificationLabelQualityCandidate(
            group.Key.Variant,
            group.Key.RelativePath,
            group.Key.ExpectedLabel,
            suggestion.Label,
            suggestion.Observations.Length,
            observations.Length,
            agreementRate,
            agreementRate >= 0.95 && suggestion.Observations.Length >= 3 ? "high" : "review",
            streams);
    }
}

/// <summary>
/// An explicit manually reviewed label change for a source fixture or generated seed record.
/// </summary>
public sealed record ClassificationLabelReviewChange(
    string RelativePath,
    string OriginalLabel,
    string ReviewedLabel,
    string Reason);
