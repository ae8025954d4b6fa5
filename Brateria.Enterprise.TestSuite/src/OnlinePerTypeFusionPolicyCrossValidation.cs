namespace Brateria.Enterprise.TestSuite;

using System.Diagnostics.CodeAnalysis;
using Brateria.Enterprise.Activities.Classification;

/// <summary>Bounded hyperparameters for a document-type-conditioned policy.</summary>
/// <remarks>Classification remains cold until an incoming document type has been
/// labelled at least MinimumTypeObservations times. MinimumTypeObservations is
/// also the minimum total labels before that type contributes any combined
/// per-type score. GlobalPriorStrength is a beta-style pseudo-count used to
/// shrink sparse type accuracies towards the whole-corpus Laplace estimate.</remarks>
[ExcludeFromCodeCoverage( Justification = "A constant parameter record used by the independently tested policy search." )]
public sealed record OnlinePerTypeFusionPolicyParameters(
    double ColdClassifierThreshold,
    int MinimumTypeObservations,
    double GlobalPriorStrength )
{
    /// <summary>Gets an identifier for audit logs.</summary>
    public string Name =>
        $"online-type-c{ColdClassifierThreshold:0.###}-n{MinimumTypeObservations}-p{GlobalPriorStrength:0.###}";
}

/// <summary>A lexicographically selected per-type online policy.</summary>
/// <remarks>FinalThresholds is exactly the state after learning the whole
/// development split once in content-file order. It contains no final-probe
/// labels and has one threshold for every document type that existed before
/// the final split; a final label for an unseen type may modify only that
/// label's post-decision optimiser state.</remarks>
[ExcludeFromCodeCoverage( Justification = "A result record containing audit evidence rather than behaviour." )]
public sealed record OnlinePerTypeFusionPolicyCandidate(
    OnlinePerTypeFusionPolicyParameters Parameters,
    ClassificationFusionPolicyMetrics Incoming,
    ClassificationFusionPolicyMetrics FinalProbe,
    double WorstIncomingStreamAccuracy,
    IReadOnlyList<ClassificationFusionPolicyStreamMetrics> Streams,
    IReadOnlyDictionary<string, double> FinalThresholds );
