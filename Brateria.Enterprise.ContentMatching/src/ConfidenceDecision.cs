namespace Brateria.Enterprise.ContentMatching;

/// <summary>
/// Represents whether one prediction may be acted on automatically.
/// </summary>
/// <param name="PredictedLabel">The predicted document type identifier.</param>
/// <param name="Confidence">The classifier confidence.</param>
/// <param name="Threshold">The label threshold, or <see langword="null" /> when no threshold exists.</param>
/// <param name="IsConfident">Indicates whether the prediction may be automated.</param>
/// <param name="ThresholdSource">The source of the threshold.</param>
/// <param name="CalibrationObservations">The number of calibration observations.</param>
/// <param name="AcceptedCalibrationObservations">The threshold-clearing calibration observations.</param>
/// <param name="EstimatedPrecision">Estimated accepted precision, when calibration data exists.</param>
/// <param name="PrecisionLowerBound">Lower precision confidence bound, when calibration data exists.</param>
public sealed record ConfidenceDecision(
    string PredictedLabel,
    double Confidence,
    double? Threshold,
    bool IsConfident,
    string ThresholdSource,
    int CalibrationObservations,
    int AcceptedCalibrationObservations = 0,
    double? EstimatedPrecision = null,
    double? PrecisionLowerBound = null);
