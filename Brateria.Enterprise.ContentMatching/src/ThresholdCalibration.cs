/*
 * Holds the settings that decide when a predicted label's confidence is high enough to accept, and
 * the records for single confidence observations and per-label reliability summaries. Validate
 * checks the settings against the set of known labels before they are used. The two records only
 * carry data.
 */
namespace Brateria.Enterprise.ContentMatching;

/// <summary>
/// Confidence-vs-accuracy thresholds voor het accepteren van voorspelde labels.
/// </summary>
public sealed record ThresholdCalibrationOptions
{
    public double TargetPrecision { get; init; } = 0.95;
    public int MinimumTypeObservations { get; init; } = 20;
    public int MinimumGlobalObservations { get; init; } = 30;
    public int MinimumAcceptedObservations { get; init; } = 10;
    public int CalibrationWindow { get; init; } = 500;
    public bool UseGlobalFallback { get; init; } = true;
    public bool UsePrecisionLowerBound { get; init; } = true;

    /// <summary>
    /// Standard normal argumentwaarde voor een eenzijdige one-sided 95% grens.
    /// </summary>
    public double PrecisionZScore { get; init; } = 1.6448536269514722;
    /// <summary>
    /// A null value passes Validate, because the relational pattern below never matches null.
    /// </summary>
    public double? DefaultThreshold { get; init; }
    /// <summary>
    /// Keys match case-insensitively, like the known-label set built in Validate.
    /// </summary>
    public Dictionary<string, double> ManualThresholds { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    public void Validate(IReadOnlyCollection<string> knownLabels)
    {
        if (TargetPrecision is <= 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(TargetPrecision), "TargetPrecision moet in (0, 1] liggen.");
        if (MinimumTypeObservations < 1 || MinimumGlobalObservations < 1 || MinimumAcceptedObservations < 1)
            throw new ArgumentOutOfRangeException(nameof(MinimumTypeObservations), "Minimumaantallen moeten positief zijn.");
        // The window must hold at least the larger minimum. With defaults of 20 and 30 it needs 30
        // or more, which 500 meets.
        if (CalibrationWindow < Math.Max(MinimumTypeObservations, MinimumGlobalObservations))
            throw new ArgumentOutOfRangeException(nameof(CalibrationWindow), "CalibrationWindow is kleiner dan het vereiste minimum.");
        if (!double.IsFinite(PrecisionZScore) || PrecisionZScore <= 0)
            throw new ArgumentOutOfRangeException(nameof(PrecisionZScore), "PrecisionZScore moet positief en eindig zijn.");
        if (DefaultThreshold is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(DefaultThreshold), "DefaultThreshold moet tussen 0 en 1 liggen.");

        // Case-insensitive matching lets a manual key such as "invoice" match a known label
        // "Invoice".
        var known = knownLabels
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A null dictionary is treated as empty. Otherwise each key must be a known label and each
        // value must lie in [0, 1].
        foreach (var (label, threshold) in ManualThresholds ?? [])
        {
            if (!known.Contains(label))
                throw new ArgumentException($"Onbekend documenttype in manualThresholds: {label}");
            if (threshold is < 0 or > 1)
                throw new ArgumentOutOfRangeException(nameof(ManualThresholds), $"Threshold voor {label} moet tussen 0 en 1 liggen.");
        }
    }
}

public sealed record ConfidenceObservation(string PredictedLabel, double Confidence, bool Correct);

public sealed record PredictionReliabilitySnapshot(
    string PredictedLabel,
    int Observations,
    int Correct,
    double EstimatedPrecision,
    double PrecisionLowerBound);
