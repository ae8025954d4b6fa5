/*
 * Immutable records that carry one parameter set for a classification fusion policy, along with
 * the metrics measured for it. Stream metrics split each scenario and seed run into incoming and
 * final-probe results. Candidates combine parameters with aggregate and per-stream metrics, and
 * folds pair selected parameters with training and held-out results.
 */
using System.Collections.Generic;

namespace Brateria.Enterprise.TestSuite;

public sealed record ClassificationFusionPolicyParameters(
    double ColdClassifierThreshold,
    double MatureClassifierThreshold,
    int MinimumLexicalObservations,
    double MinimumLexicalPrecisionLowerBound,
    double PrecisionZScore)
{
    /// <summary>
    /// The "0.###" format rounds to three decimals and drops trailing zeros, so 0.12345 becomes
    /// "0.123" and 0.5 becomes "0.5". The current culture picks the decimal separator.
    /// </summary>
    public string Name =>
        $"adaptive-c{ColdClassifierThreshold:0.###}-m{MatureClassifierThreshold:0.###}-n{MinimumLexicalObservations}-lb{MinimumLexicalPrecisionLowerBound:0.###}-z{PrecisionZScore:0.###}";
}

public sealed record ClassificationFusionPolicyMetrics(
    int Count,
    int Correct,
    double Accuracy,
    double MacroF1,
    int ClassifierSelections,
    int MatureLexicalDecisions);

public sealed record ClassificationFusionPolicyStreamMetrics(
    string Scenario,
    int Seed,
    ClassificationFusionPolicyMetrics Incoming,
    ClassificationFusionPolicyMetrics FinalProbe);

public sealed record ClassificationFusionPolicyCandidate(
    ClassificationFusionPolicyParameters Parameters,
    ClassificationFusionPolicyMetrics Incoming,
    ClassificationFusionPolicyMetrics FinalProbe,
    double WorstIncomingStreamAccuracy,
    IReadOnlyList<ClassificationFusionPolicyStreamMetrics> Streams);

public sealed record ClassificationFusionPolicyCrossValidationFold(
    string Scenario,
    int Seed,
    ClassificationFusionPolicyParameters SelectedParameters,
    ClassificationFusionPolicyMetrics TrainingIncoming,
    ClassificationFusionPolicyMetrics HeldOutIncoming,
    ClassificationFusionPolicyMetrics HeldOutFinalProbe);
