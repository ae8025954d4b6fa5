namespace Brateria.Enterprise.TestSuite;

using System.Diagnostics.CodeAnalysis;
using Brateria.Enterprise.Activities.Classification;

/// <summary>An independent estimate for a selected offline classifier-fusion policy.</summary>
/// <remarks>The development split chooses the policy on labelled out-of-fold classifier
/// decisions. Each fold measures incoming-stream-average and pooled
/// floor-beating accuracy on the held-out development file.
/// The final probe uses that complete policy on the already opened and
/// acquired independent final split; it is a transport check rather than an
/// additional unopened validation split.</remarks>
[ExcludeFromCodeCoverage( Justification = "A result record containing selection audit evidence." )]
public sealed record ClassificationFusionPolicyCrossValidationResult(
    string SelectionBasis,
    int CandidateCountPerFold,
    ClassificationFusionPolicyMetrics Incoming,
    ClassificationFusionPolicyMetrics FinalProbe,
    double WorstIncomingStreamAccuracy,
    IReadOnlyList<ClassificationFusionPolicyCrossValidationFold> Folds );
