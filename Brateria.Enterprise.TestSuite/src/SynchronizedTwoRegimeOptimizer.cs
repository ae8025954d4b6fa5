/*
 * Declares immutable result records for choosing two-regime parameters, plus a
 * calibration-settings record that can label itself. Each fold result nests inside a
 * cross-validation summary, and two such summaries sit in the overall optimization result beside
 * globally chosen candidates.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// One held-out fold: the parameters selected on the training side, then their metrics on training
/// and on the held-out scenario and seed.
/// </summary>
public sealed record SynchronizedTwoRegimeFoldResult(
    string HeldOutScenario,
    int HeldOutSeed,
    SynchronizedTwoRegimeParameters SelectedParameters,
    SynchronizedFusionMetrics TrainingIncoming,
    SynchronizedFusionMetrics HeldOutIncoming,
    SynchronizedFusionMetrics HeldOutFinalProbe);

public sealed record SynchronizedTwoRegimeCrossValidationResult(
    string SelectionObjective,
    SynchronizedFusionMetrics Incoming,
    SynchronizedFusionMetrics FinalProbe,
    IReadOnlyList<SynchronizedTwoRegimeFoldResult> Folds);

public sealed record SynchronizedTwoRegimeOptimizationResult(
    string SelectionBasis,
    int CandidateCount,
    SynchronizedTwoRegimeCandidate LexicalBaseline,
    SynchronizedTwoRegimeCandidate GlobalAccuracySelected,
    SynchronizedTwoRegimeCandidate GlobalOperationalSelected,
    SynchronizedTwoRegimeCrossValidationResult CrossValidatedAccuracy,
    SynchronizedTwoRegimeCrossValidationResult CrossValidatedOperational,
    IReadOnlyList<SynchronizedTwoRegimeCandidate> TopAccuracyCandidates,
    IReadOnlyList<SynchronizedTwoRegimeCandidate> TopOperationalCandidates);

/// <summary>Named agreement-calibration settings.</summary>
public sealed record SynchronizedCalibratedAgreementParameters(
    SynchronizedAgreementCalibrationScope Scope,
    double TargetPrecision,
    int MinimumObservations)
{
    /// <summary>
    /// Builds the label from the enum member name in lowercase, the precision with up to three
    /// decimals and trailing zeros dropped, and the count. For example, 0.95 and 20 give
    /// "-p0.95-n20", and 0.9555 rounds to "p0.956".
    /// </summary>
    public string Name => $"agreement-wilson-{Scope.ToString().ToLowerInvariant()}-p{TargetPrecision:0.###}-n{MinimumObservations}";
}
