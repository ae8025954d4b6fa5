namespace Brateria.Enterprise.TestSuite;

using System.Diagnostics.CodeAnalysis;

/// <summary>Measured parameters for a distribution-aware policy with a cold threshold
/// and separate balanced and skewed thresholds.</summary>
/// <remarks>Labels appear in one pass over the development split in content-file
/// order. The evidence from that pass is exposed to the awareness function using
/// only that pass's final counts; the same thresholds are then evaluated during a
/// second pass and on the acquired final-split argument.</remarks>
[ExcludeFromCodeCoverage( Justification = "A constant parameter record for the independently tested streaming policy." )]
public sealed record DistributionAwareFusionPolicyParameters(
    double ColdClassifierThreshold,
    double BalancedClassifierThreshold,
    double SkewedClassifierThreshold,
    int MinimumObservations,
    double BalancedMaximumLabelShare )
{
    /// <summary>Gets an identifier for audit logs.</summary>
    public string Name =>
        $"distribution-c{ColdClassifierThreshold:0.###}-b{BalancedClassifierThreshold:0.###}-s{SkewedClassifierThreshold:0.###}-n{MinimumObservations}-max{BalancedMaximumLabelShare:0.###}";
}
