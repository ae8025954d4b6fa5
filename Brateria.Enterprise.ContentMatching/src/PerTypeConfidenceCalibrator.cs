/*
 * Learns, per predicted label, the lowest model confidence at which human-verified predictions
 * reach a target precision, and uses it to accept or reject new predictions. Observe appends
 * verified observations, drops the oldest ones beyond the calibration window, and has Recalculate
 * rebuild every per-label and global estimate through FindThreshold. GetSnapshot and Decide then
 * pick a threshold in a fixed order: manual, learned per label, learned global (only when
 * UseGlobalFallback is set), configured default, and otherwise none. Estimates are cached from the
 * last Observe call and are not recomputed on read, while the manual and default paths rescore the
 * current history through CreateSnapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.ContentMatching;

/// <summary>
/// Leert per voorspeld documenttype een minimum model-confidence terug uit recent menselijk geverifieerde keuzes.
/// </summary>
public sealed class PerTypeConfidenceCalibrator
{
    /// <summary>
    /// Source strings returned in snapshots and decisions, naming which rule supplied the
    /// threshold.
    /// </summary>
    public const string ManualSource = "manual-type";
    public const string LearnedTypeSource = "learned-type";
    public const string LearnedGlobalSource = "learned-global";
    public const string DefaultSource = "configured-default";
    public const string UnavailableSource = "unavailable";

    /// <summary>
    /// The result of one FindThreshold scan: the cutoff, how many observations score at or above
    /// it, the fraction of those that are correct, and the Wilson lower bound on that fraction.
    /// </summary>
    private sealed record ThresholdEstimate(
        double Threshold,
        int Accepted,
        double Precision,
        double PrecisionLowerBound);

    private readonly string[] _labels;
    private readonly ThresholdCalibrationOptions _options;
    private readonly Dictionary<string, double> _manualThresholds;
    /// <summary>
    /// Rolling history kept in arrival order, because Observe trims from the front.
    /// </summary>
    private readonly List<ConfidenceObservation> _observations = [];
    /// <summary>
    /// Rebuilt by Recalculate, which adds a label only when FindThreshold found an acceptable
    /// cutoff for it.
    /// </summary>
    private readonly Dictionary<string, ThresholdEstimate> _typeEstimates = new(StringComparer.Ordinal);
    /// <summary>
    /// Null when there are fewer than MinimumGlobalObservations observations or no cutoff meets the
    /// target.
    /// </summary>
    private ThresholdEstimate? _globalEstimate;

    public PerTypeConfidenceCalibrator(
        IReadOnlyCollection<string> labels,
        ThresholdCalibrationOptions? options = null)
    {
        // Sorting fixes the order of GetSnapshots, and every label check below compares ordinally,
        // so it is case-sensitive.
        _labels = labels.OrderBy(label => label, StringComparer.Ordinal).ToArray();
        _options = options ?? new ThresholdCalibrationOptions();
        _options.Validate(_labels);
        // Unlike the label checks, manual lookups ignore case, and a null ManualThresholds gives
        // an empty map.
        _manualThresholds = (_options.ManualThresholds ??
            new Dictionary<string, double>()).ToDictionary(
            item => item.Key,
            item => item.Value,
            StringComparer.OrdinalIgnoreCase);
    }

    public ThresholdCalibrationOptions Options => _options;

    public int ObservationCount => _observations.Count;

    public ConfidenceDecision Decide(string predictedLabel, double confidence)
    {
        if (!_labels.Contains(predictedLabel, StringComparer.Ordinal))
        {
            throw new ArgumentException("Onbekend voorspeld documenttype: " +
                predictedLabel, nameof(predictedLabel));
        }
        TypeThresholdSnapshot snapshot = GetSnapshot(predictedLabel);
        // A prediction is accepted only when a threshold exists and the confidence reaches it, so
        // the unavailable source always rejects.
        return new ConfidenceDecision(
            predictedLabel,
            confidence,
            snapshot.Threshold,
            snapshot.Threshold.HasValue && confidence >= snapshot.Threshold.Value,
            snapshot.ThresholdSource,
            snapshot.CalibrationObservations,
            snapshot.AcceptedCalibrationObservations,
            snapshot.EstimatedPrecision,
            snapshot.PrecisionLowerBound);
    }

    /// <summary>
    /// Negeert geleerde per-type grenzen: na een eventuele handmatige grens voor het type gelden de globale
    /// leerresultaten, daarna de geconfigureerde standaardgrens.
    /// </summary>
    public ConfidenceDecision DecideGlobal(string predictedLabel, double confidence)
    {
        if (!_labels.Contains(predictedLabel, StringComparer.Ordinal))
        {
            throw new ArgumentException("Onbekend voorspeld documenttype: " +
                predictedLabel, nameof(predictedLabel));
        }
        ConfidenceObservation[] type = _observations.Where(
            item => item.PredictedLabel == predictedLabel).ToArray();
        TypeThresholdSnapshot snapshot;
        // A manual threshold still wins here, and its precision is measured only on this label's
        // observations.
        if (_manualThresholds.TryGetValue(predictedLabel, out double manual))
        {
            snapshot = CreateSnapshot(predictedLabel, manual, ManualSource, type);
        }
        else if (_globalEstimate is not null)
        {
            // Unlike GetSnapshot, this ignores UseGlobalFallback, and its observation count covers
            // the whole history rather than this label.
            snapshot = new TypeThresholdSnapshot(
                predictedLabel,
                _globalEstimate.Threshold,
                LearnedGlobalSource,
                _observations.Count,
                _globalEstimate.Accepted,
                _globalEstimate.Precision,
                _globalEstimate.PrecisionLowerBound);
        }
        else if (_options.DefaultThreshold is not null)
        {
            snapshot = CreateSnapshot(predictedLabel, _options.DefaultThreshold.Value,
                DefaultSource, type);
        }
        else
        {
            // The count here is the whole history, whereas the matching case in GetSnapshot
            // reports only this label's observations.
            snapshot = new TypeThresholdSnapshot(
                predictedLabel, null, UnavailableSource, _observations.Count, 0, null, null);
        }
        return new ConfidenceDecision(
            predictedLabel,
            confidence,
            snapshot.Threshold,
            snapshot.Threshold is not null && confidence >= snapshot.Threshold.Value,
            snapshot.ThresholdSource,
            snapshot.CalibrationObservations,
            snapshot.AcceptedCalibrationObservations,
            snapshot.EstimatedPrecision,
            snapshot.PrecisionLowerBound);
    }

    public void Observe(IEnumerable<ConfidenceObservation> observations)
    {
        // Items before an invalid one stay in the list, and trimming and recalculation run only
        // after the whole sequence passes.
        foreach (ConfidenceObservation observation in observations)
        {
            if (!_labels.Contains(observation.PredictedLabel, StringComparer.Ordinal))
            {
                throw new ArgumentException("Onbekend voorspeld documenttype: " +
                    observation.PredictedLabel);
            }
            // IsFinite rejects NaN and infinities before the 0 to 1 range check.
            if (!double.IsFinite(observation.Confidence) || observation.Confidence is < 0 or > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(observations),
                    "Confidence moet tussen 0 en 1 liggen.");
            }
            _observations.Add(observation);
        }
        // For example, with a window of 500 and 520 stored observations, the 20 oldest are
        // removed.
        if (_observations.Count > _options.CalibrationWindow)
        {
            _observations.RemoveRange(0, _observations.Count - _options.CalibrationWindow);
        }
        // Runs on every call, even an empty one, so the estimates always match the trimmed
        // history.
        Recalculate();
    }

    public TypeThresholdSnapshot GetSnapshot(string label)
    {
        ConfidenceObservation[] type = _observations.Where(
            item => item.PredictedLabel == label).ToArray();
        if (_manualThresholds.TryGetValue(label, out double manual))
        {
            return CreateSnapshot(label, manual, ManualSource, type);
        }
        // A learned estimate reports this label's own observation count; the global one below
        // reports the whole history.
        if (_typeEstimates.TryGetValue(label, out ThresholdEstimate? threshold))
        {
            return new TypeThresholdSnapshot(label, threshold.Threshold,
                LearnedTypeSource, type.Length, threshold.Accepted,
                threshold.Precision, threshold.PrecisionLowerBound);
        }
        if (_options.UseGlobalFallback && _globalEstimate is not null)
        {
            return new TypeThresholdSnapshot(label, _globalEstimate.Threshold,
                LearnedGlobalSource, _observations.Count, _globalEstimate.Accepted,
                _globalEstimate.Precision, _globalEstimate.PrecisionLowerBound);
        }
        if (_options.DefaultThreshold is not null)
        {
            return CreateSnapshot(label, _options.DefaultThreshold.Value, DefaultSource, type);
        }
        return new TypeThresholdSnapshot(label, null, UnavailableSource, type.Length,
            0, null, null);
    }

    public IReadOnlyList<TypeThresholdSnapshot> GetSnapshots() =>
        _labels.Select(GetSnapshot).ToArray();

    public IReadOnlyList<ConfidenceObservation> GetObservations() => _observations.ToArray();

    /// <summary>
    /// Bepaalt hoe (on)betrouwbaar één voorspeld type tot nu toe is, telkens uit dezelfde
    /// rollende historiek die ook kalibratie voedt.
    /// De Wilson-ondergrens maakt geringe aantallen bewijs zichtbaar zonder die als zeker
    /// te behandelen.
    /// </summary>
    public PredictionReliabilitySnapshot GetReliabilitySnapshot(
        string predictedLabel,
        double zScore = 1.6448536269514722)
    {
        if (!_labels.Contains(predictedLabel, StringComparer.Ordinal))
        {
            throw new ArgumentException("Onbekend voorspeld documenttype: " + predictedLabel,
                nameof(predictedLabel));
        }
        if (!double.IsFinite(zScore) || zScore <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(zScore),
                "Z-score moet positief en eindig zijn.");
        }
        ConfidenceObservation[] type = _observations.Where(
            item => item.PredictedLabel == predictedLabel).ToArray();
        int correct = type.Count(item => item.Correct);
        return new PredictionReliabilitySnapshot(
            predictedLabel,
            type.Length,
            correct,
            type.Length == 0 ? 0 : (double)correct / type.Length,
            WilsonLowerBound(correct, type.Length, zScore));
    }

    public void RestoreObservations(IEnumerable<ConfidenceObservation> observations)
    {
        // Replaces the history. If validation then fails, the list holds only the valid items
        // before the failure.
        _observations.Clear();
        Observe(observations);
    }

    private void Recalculate()
    {
        _typeEstimates.Clear();
        _globalEstimate = FindThreshold(_observations, _options.MinimumGlobalObservations);
        foreach (string label in _labels)
        {
            ConfidenceObservation[] type = _observations.Where(
                item => item.PredictedLabel == label).ToArray();
            ThresholdEstimate? estimate = FindThreshold(type, _options.MinimumTypeObservations);
            if (estimate is not null) _typeEstimates[label] = estimate;
        }
    }

    private ThresholdEstimate? FindThreshold(
        IReadOnlyCollection<ConfidenceObservation> observations,
        int minimumObservations)
    {
        // Too little history gives no estimate, so callers fall through to the next threshold
        // source.
        if (observations.Count < minimumObservations) return null;
        // Walking down the sorted confidences, each distinct value becomes a candidate cutoff
        // whose accepted and correct counts build up over everything at or above it.
        ConfidenceObservation[] sorted = observations
            .OrderByDescending(item => item.Confidence)
            .ToArray();
        int accepted = 0;
        int correct = 0;
        ThresholdEstimate? best = null;
        for (int index = 0; index < sorted.Length;)
        {
            double threshold = sorted[index].Confidence;
            // Confidences within 1e-12 of each other are consumed together, so a cutoff never
            // splits tied scores.
            do
            {
                accepted++;
                if (sorted[index].Correct) correct++;
                index++;
            }
            while (index < sorted.Length &&
                Math.Abs(sorted[index].Confidence - threshold) < 1e-12);
            double precision = (double)correct / accepted;
            double lowerBound = WilsonLowerBound(
                correct, accepted, _options.PrecisionZScore);
            bool acceptable = accepted >= _options.MinimumAcceptedObservations &&
                precision >= _options.TargetPrecision &&
                (!_options.UsePrecisionLowerBound ||
                    lowerBound >= _options.TargetPrecision);
            // Each later acceptable candidate replaces the earlier one, so the lowest acceptable
            // cutoff wins even if a higher one failed. For example, confidences 0.9 (correct), 0.8
            // (wrong), 0.7 (correct), 0.6 (correct) with target 0.75 give 1/1, 1/2, 2/3, 3/4, so
            // the result is 0.6 with 4 accepted.
            if (acceptable)
            {
                best = new ThresholdEstimate(threshold, accepted, precision, lowerBound);
            }
        }
        return best;
    }

    private TypeThresholdSnapshot CreateSnapshot(
        string label,
        double threshold,
        string source,
        IReadOnlyCollection<ConfidenceObservation> observations)
    {
        // Scores a fixed threshold against the given observations; precision and its bound are
        // null when none reach it.
        ConfidenceObservation[] accepted = observations.Where(
            item => item.Confidence >= threshold).ToArray();
        return new TypeThresholdSnapshot(label, threshold, source,
            observations.Count, accepted.Length,
            accepted.Length == 0
                ? null
                : (double)accepted.Count(item => item.Correct) / accepted.Length,
            accepted.Length == 0
                ? null
                : WilsonLowerBound(
                    accepted.Count(item => item.Correct),
                    accepted.Length,
                    _options.PrecisionZScore));
    }

    /// <summary>
    /// The Wilson score interval's lower end. For example, 9 correct of 10 at z 1.645 gives center
    /// 1.0353, margin 0.2065, denominator 1.2706, so about 0.652.
    /// </summary>
    internal static double WilsonLowerBound(int correct, int total, double zScore)
    {
        if (total <= 0) return 0;
        double observed = (double)correct / total;
        double z2 = zScore * zScore;
        double denominator = 1 + z2 / total;
        double center = observed + z2 / (2 * total);
        double margin = zScore * Math.Sqrt(
            observed * (1 - observed) / total + z2 / (4d * total * total));
        // The clamp keeps rounding from pushing the result outside 0 to 1.
        return Math.Clamp((center - margin) / denominator, 0, 1);
    }
}
