namespace Brateria.Enterprise.ContentMatching;

/// <summary>
/// Represents one diagnostic threshold row for a document type.
/// </summary>
/// <param name="Label">The document type identifier.</param>
/// <param name="Threshold">The type threshold, or <see langword="null" /> when not configured.</param>
/// <param name="ThresholdSource">The source of the threshold.</param>
/// <param name="CalibrationObservations">The number of calibration observations.</param>
/// <param name="AcceptedCalibrationObservations">The threshold-clearing calibration observations.</param>
/// <param name="EstimatedPrecision">Estimated accepted precision, when calibration data exists.</param>
/// <param name="PrecisionLowerBound">Lower precision confidence bound, when calibration data exists.</param>
public sealed record TypeThresholdSnapshot(
    string Label,
    double? Threshold,
    string ThresholdSource,
    int CalibrationObservations,
    int AcceptedCalibrationObservations,
    double? EstimatedPrecision,
    double? PrecisionLowerBound);
