using Brateria.Enterprise.ContentMatching;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// One finite policy setting for the already-trained agreement claim.
/// <para>
/// These controls lower the agreeing posterior and mark agreement as
/// provisional.  They do not train or fit a model; the held-out matrix here
/// is a workbench selection surface, not final validation data.
/// </para>
/// </summary>
public sealed record SynchronizedAgreementPolicyParameters(
    double Alpha, double BertWeight, double OpenSetPenalty, double StabilityPenalty,
    double CapConfidence, double CapTemperature, double CominedCap, double ConservativeReview,
    double ProvisionalAgreementConfidence, double ProvisionalAgreementControlTemperature)
{
    /// <summary>
    /// "0.###" keeps at most three decimals and "0.#" keeps one, so settings that differ only
    /// beyond those digits share a name: Alpha 0.12345 gives "a0.123" and StabilityPenalty 1.04
    /// gives "s1". Interpolation uses the current culture, so the decimal separator may be a comma.
    /// </summary>
    public string Name =>
        $"agreement-a{Alpha:0.###}-b{BertWeight:0.###}-o{OpenSetPenalty:0.#}-s{StabilityPenalty:0.#}-c{CapConfidence:0.###}-t{CapTemperature:0.#}-combined{CominedCap:0.###}-review{ConservativeReview:0.###}-p{ProvisionalAgreementConfidence:0.###}-tp{ProvisionalAgreementControlTemperature:0.#}";
}

public sealed record SynchronizedAgreementStreamResult(
    string Scenario,
    int Seed,
    int StreamLength,
    SynchronizedFusionMetrics Incoming,
    SynchronizedFusionMetrics FinalProbe);

/// <summary>
/// Record equality compares Streams and Phases by reference, not by their elements.
/// </summary>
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
    /// The lexical name leaves out ActivationCycle and MinimumBertConfidence, so lexical settings
    /// that differ only in those share one name. Other modes use the lowercased enum name.
    /// </summary>
    public string Name => Mode == SynchronizedTwoRegimeMode.LexicalOnly
        ? "two-regime-lexical"
        : $"two-regime-{Mode.ToString().ToLowerInvariant()}-cycle{ActivationCycle}-b{MinimumBertConfidence:0.###}";
}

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
