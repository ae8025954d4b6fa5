/*
 * Records that carry the candidates of the synchronized fusion policy searches. An agreement
 * candidate and a two-regime candidate each pair their parameters with incoming and final-probe
 * metrics, plus per-stream and per-phase results. The optimization result keeps the baseline, a
 * safety and an operational pick, and every candidate in order.
 */
namespace Brateria.Enterprise.TestSuite;

public sealed record SynchronizedAgreementPolicyCandidate(
    SynchronizedAgreementPolicyParameters Parameters,
    SynchronizedFusionMetrics Incoming,
    SynchronizedFusionMetrics FinalProbe,
    IReadOnlyList<SynchronizedAgreementStreamResult> Streams,
    IReadOnlyList<SynchronizedFusionPhaseResult> Phases);

public sealed record SynchronizedAgreementOptimizationResult(
    string SelectionBasis,
    int CandidateCount,
    SynchronizedAgreementPolicyCandidate Baseline,
    SynchronizedAgreementPolicyCandidate SafetySelected,
    SynchronizedAgreementPolicyCandidate OperationalSelected,
    IReadOnlyList<SynchronizedAgreementPolicyCandidate> OrderedCandidates);

/// <summary>
/// Two-regime policy setting.  "Lexical" is the legacy agreement authority;
/// any other mode is named by its activation cycle and minimum BERT confidence.
/// </summary>
public sealed record SynchronizedTwoRegimeParameters(
    SynchronizedTwoRegimeMode Mode,
    int ActivationCycle,
    double MinimumBertConfidence)
{
    /// <summary>
    /// The name is built from the enum text and the current culture's number format. With mode
    /// LexicalOnly it is "two-regime-lexical" whatever the cycle and confidence are. Otherwise, for
    /// cycle 3 and confidence 0.85, it is "two-regime-" plus the lowercased mode name plus
    /// "-cycle3-b0.85". The format keeps at most three decimals and drops trailing zeros, so 0.9
    /// gives "b0.9" and 0.12345 gives "b0.123".
    /// </summary>
    public string Name => Mode == SynchronizedTwoRegimeMode.LexicalOnly
        ? "two-regime-lexical"
        : $"two-regime-{Mode.ToString().ToLowerInvariant()}-cycle{ActivationCycle}-b{MinimumBertConfidence:0.###}";
}

/// <summary>
/// Holds one scenario and seed's share of a two-regime candidate, with its incoming and final-probe
/// metrics kept apart.
/// </summary>
public sealed record SynchronizedTwoRegimeStreamResult(
    string Scenario,
    int Seed,
    SynchronizedFusionMetrics Incoming,
    SynchronizedFusionMetrics FinalProbe);

public sealed record SynchronizedTwoRegimeCandidate(
    SynchronizedTwoRegimeParameters Parameters,
    SynchronizedFusionMetrics Incoming,
    SynchronizedFusionMetrics FinalProbe,
    double WorstIncomingStreamAccuracy,
    IReadOnlyList<SynchronizedTwoRegimeStreamResult> Streams,
    IReadOnlyList<SynchronizedFusionPhaseResult> Phases);
