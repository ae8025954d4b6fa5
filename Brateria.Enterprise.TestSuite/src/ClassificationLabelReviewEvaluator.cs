/*
 * Rescores predictions that were already recorded against a list of reviewed label corrections,
 * without running any model again. Evaluate checks the correction list and keeps only incoming
 * records plus the last probe cycle of each run. It then confirms that each correction matches and
 * appears among those records, and builds per-set metrics for three prediction sources plus a
 * per-path impact summary. EvaluateMetric counts hits against the expected label and against the
 * reviewed label where a correction exists. Path and label comparisons ignore case throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brateria.Enterprise.TestSuite;

public static class ClassificationLabelReviewEvaluator
{
    public static ClassificationLabelReviewSensitivity Evaluate(
        IReadOnlyList<BenchmarkPredictionRecord> predictions,
        ClassificationLabelReviewDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(predictions);
        ArgumentNullException.ThrowIfNull(definition);

        // Only schema version 1 is accepted, and this check runs before Changes is read.
        if (definition.SchemaVersion != 1)
        {
            throw new InvalidDataException(
                $"Unsupported reviewed-label schema version {definition.SchemaVersion}; expected 1.");
        }

        ArgumentNullException.ThrowIfNull(definition.Changes);

        // Keys ignore case, so "a/B.pdf" and "A/b.pdf" are the same path and the second one is
        // rejected as a duplicate.
        var changes = new Dictionary<string, ClassificationLabelReviewChange>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var change in definition.Changes)
        {
            if (string.IsNullOrWhiteSpace(change.RelativePath) ||
                string.IsNullOrWhiteSpace(change.OriginalLabel) ||
                string.IsNullOrWhiteSpace(change.ReviewedLabel))
            {
                throw new InvalidDataException(
                    "Every reviewed-label change requires a path, original label and reviewed label.");
            }

            // A change whose labels differ only in case counts as unchanged, which matches the
            // case-insensitive scoring below.
            if (change.OriginalLabel.Equals(
                    change.ReviewedLabel,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"Reviewed label for '{change.RelativePath}' is unchanged.");
            }

            if (!changes.TryAdd(change.RelativePath, change))
            {
                throw new InvalidDataException(
                    $"Duplicate reviewed-label path: {change.RelativePath}");
            }
        }

        // Stored as an array because it is enumerated several times below.
        var eligible = SelectIncomingAndFinalProbe(predictions);

        foreach (var prediction in eligible)
        {
            // Every eligible record for a corrected path, whether incoming or probe, must carry
            // the change's original label as its expected label. One mismatch aborts the whole
            // evaluation.
            if (changes.TryGetValue(prediction.RelativePath, out var reviewed) &&
                !prediction.ExpectedLabel.Equals(
                    reviewed.OriginalLabel,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"Reviewed-label original '{reviewed.OriginalLabel}' does not match prediction golden " +
                    $"'{prediction.ExpectedLabel}' for '{prediction.RelativePath}'.");
            }
        }

        var eligiblePathSet = eligible
            .Select(prediction => prediction.RelativePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A path that appears only in an earlier probe cycle is filtered out of eligible, so it is
        // reported here as absent. The sort keeps the message order stable.
        var missingPaths = changes.Values
            .Where(change => !eligiblePathSet.Contains(change.RelativePath))
            .Select(change => change.RelativePath)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (missingPaths.Length > 0)
        {
            throw new InvalidDataException(
                "Reviewed-label paths are absent from predictions: " + string.Join(", ", missingPaths));
        }

        var metrics = new List<ClassificationLabelReviewMetric>();

        // Three metrics are added for each of the two sets, giving six entries in a fixed order:
        // configured, adaptive-lexical and classlocator for incoming, then the same for
        // locked-final.
        foreach (var set in new[] { "incoming", "locked-final" })
        {
            var records = eligible
                .Where(item => SetName(item) == set)
                .ToArray();

            metrics.Add(EvaluateMetric(
                "configured",
                set,
                records,
                item => item.PredictedLabel,
                changes));

            metrics.Add(EvaluateMetric(
                "adaptive-lexical",
                set,
                records,
                item => item.LexicalSuggestedLabel,
                changes));

            // When the classifier was not used, the prediction is null. EvaluateMetric scores it
            // wrong under both labelings but still counts the record in the total.
            metrics.Add(EvaluateMetric(
                "classlocator",
                set,
                records,
                item => item.Components.ClassifierUsed
                    ? item.Components.ClassifierTopLabel
                    : null,
                changes));
        }

        // Counts the related records predicted as the original label and as the reviewed label.
        // The delta is reviewed minus original, so 3 related records with 2 predicted original and
        // 1 predicted reviewed give -1.
        var impacts = changes.Values
            .OrderBy(change => change.RelativePath, StringComparer.OrdinalIgnoreCase)
            .Select(change =>
            {
                var related = eligible
                    .Where(item => item.RelativePath.Equals(
                        change.RelativePath,
                        StringComparison.OrdinalIgnoreCase))
                    .ToArray();

                var originalErrors = related.Count(item => item.PredictedLabel.Equals(
                    change.OriginalLabel,
                    StringComparison.OrdinalIgnoreCase));
                var reviewedErrors = related.Count(item => item.PredictedLabel.Equals(
                    change.ReviewedLabel,
                    StringComparison.OrdinalIgnoreCase));

                return new ClassificationLabelReviewChangeImpact(
                    change.RelativePath,
                    change.OriginalLabel,
                    change.ReviewedLabel,
                    related.Length,
                    originalErrors,
                    reviewedErrors,
                    reviewedErrors - originalErrors);
            })
            .ToArray();

        // Passes the total input count, the eligible count and the change count alongside fixed
        // method and caveat strings.
        return new ClassificationLabelReviewSensitivity(
            "immutable-prediction-rescoring; incoming-plus-final-probe-only",
            "Label-only sensitivity: models and feedback history were trained with the original labels. " +
            "A full isolated retraining is required before promoting reviewed metrics.",
            predictions.Count,
            eligible.Length,
            changes.Count,
            metrics,
            impacts);
    }

    /// <summary>
    /// Each record's prediction is selected once. Rates divide by the record count and are 0 when
    /// the set is empty. Example: 10 records with 7 originally correct, where one correction turns
    /// a miss into a hit, gives reviewed 8, delta 1, and rates 0.7 and 0.8.
    /// </summary>
    private static ClassificationLabelReviewMetric EvaluateMetric(
        string component,
        string set,
        IReadOnlyList<BenchmarkPredictionRecord> records,
        Func<BenchmarkPredictionRecord, string?> selectPrediction,
        IReadOnlyDictionary<string, ClassificationLabelReviewChange> changes)
    {
        var scored = records
            .Select(record => (Record: record, Prediction: selectPrediction(record)))
            .ToArray();

        var originalCorrect = scored.Count(item =>
            !string.IsNullOrWhiteSpace(item.Prediction) &&
            item.Prediction.Equals(
                item.Record.ExpectedLabel,
                StringComparison.OrdinalIgnoreCase));

        var reviewedCorrect = scored.Count(item =>
        {
            // The accepted label is the reviewed label for corrected paths and the expected label
            // for every other path.
            var accepted = changes.TryGetValue(item.Record.RelativePath, out var change)
                ? change.ReviewedLabel
                : item.Record.ExpectedLabel;

            return !string.IsNullOrWhiteSpace(item.Prediction) &&
                item.Prediction.Equals(accepted, StringComparison.OrdinalIgnoreCase);
        });

        // Counts records, not distinct paths, so a corrected path repeated across several seeds
        // counts once per record.
        var affected = scored.Count(item => changes.ContainsKey(item.Record.RelativePath));

        return new ClassificationLabelReviewMetric(
            component,
            set,
            scored.Length,
            affected,
            originalCorrect,
            reviewedCorrect,
            reviewedCorrect - originalCorrect,
            scored.Length == 0 ? 0d : (double)originalCorrect / scored.Length,
            scored.Length == 0 ? 0d : (double)reviewedCorrect / scored.Length);
    }

    /// <summary>
    /// All incoming records are kept. Probe records are grouped by (Variant, Scenario, Seed) and
    /// only those at the group's highest Cycle stay, with ties all kept. Records in any other set
    /// are dropped.
    /// </summary>
    private static BenchmarkPredictionRecord[] SelectIncomingAndFinalProbe(
        IReadOnlyList<BenchmarkPredictionRecord> predictions)
    {
        var incoming = predictions
            .Where(item => item.Set.Equals("incoming", StringComparison.OrdinalIgnoreCase));

        var finalProbe = predictions
            .Where(item => item.Set.Equals("probe", StringComparison.OrdinalIgnoreCase))
            .GroupBy(item => (item.Variant, item.Scenario, item.Seed))
            .SelectMany(group =>
            {
                var cycle = group.Max(item => item.Cycle);
                return group.Where(item => item.Cycle == cycle);
            });

        return incoming.Concat(finalProbe).ToArray();
    }

    /// <summary>
    /// Any set other than incoming maps to locked-final. The eligible list holds only incoming and
    /// probe records.
    /// </summary>
    private static string SetName(BenchmarkPredictionRecord item)
    {
        return item.Set.Equals("incoming", StringComparison.OrdinalIgnoreCase)
            ? "incoming"
            : "locked-final";
    }
}
