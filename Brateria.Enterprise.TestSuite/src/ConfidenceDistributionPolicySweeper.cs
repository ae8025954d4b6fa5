using System.Text.Json;
using Brateria.Enterprise.ContentMatching;
using Brateria.Enterprise.Core;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
///
/// Summary of a distribution-aware sweep and the policy selected for final probe evaluation.
///
/// </summary>
public sealed record DistributionAwareFusionPolicyCandidate(
    DistributionAwareFusionPolicyParameters Parameters,
    ClassificationFusionPolicyMetrics Incoming,
    ClassificationFusionPolicyMetrics FinalProbe,
    double WorstIncomingStreamAccuracy,
    IReadOnlyList<ClassificationFusionPolicyStreamMetrics> Streams,
    IReadOnlyDictionary<string, double> FinalThresholds)
{
}

/// <summary>
///
/// Parameters controlling observation-wise meta-classifier fusion and escalation.
///
/// </summary>
public sealed record MetaClassifierFusionPolicyParameters(
    double ColdClassifierThreshold,
    int MinimumDecisiveObservations,
    double Aggressiveness,
    bool IncludeLabelPairFeature)
{
    /// <summary>
    ///
    /// A stable, filesystem-safe identifier used when exporting sweep results.
    ///
    /// </summary>
    public string Name =>
        $"meta-pa-c{ColdClassifierThreshold:0.###}-n{MinimumDecisiveObservations}-a{Aggressiveness:0.###}-pair{(IncludeLabelPairFeature ? 1 : 0)}";
}

/// <summary>
///
/// Summary of a meta-classifier sweep and the policy passed to final probe evaluation.
///
/// </summary>
public sealed record MetaClassifierFusionPolicyCandidate(
    MetaClassifierFusionPolicyParameters Parameters,
    ClassificationFusionPolicyMetrics Incoming,
    ClassificationFusionPolicyMetrics FinalProbe,
    double WorstIncomingStreamAccuracy,
    IReadOnlyList<ClassificationFusionPolicyStreamMetrics> Streams,
    IReadOnlyDictionary<string, int> FinalDecisiveObservations)
{
}
