/*
 * Immutable result records for an audit of an adaptive lexical classifier. One method's result
 * holds stream and baseline parity counts and a list of candidate results. Each candidate holds
 * its incoming and final scores, configured metrics, timings, and per-stream results and
 * decisions.
 */
using Brateria.Enterprise.ClassBuilderBert;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Stores both the raw mismatch and comparison counts and a parity value.
/// </summary>
public sealed record AdaptiveLexicalAggressivenessResult(
    string Method,
    int StreamCount,
    int BaselineParityMismatches,
    int BaselineParityComparisons,
    double BaselineParity,
    int ConfiguredBaselineParityMismatches,
    double ConfiguredBaselineParity,
    IReadOnlyList<AdaptiveLexicalAggressivenessCandidateResult> Candidates);

/// <summary>
/// The last four parameters have defaults, so callers can leave them out.
/// </summary>
public sealed record AdaptiveLexicalAggressivenessCandidateResult(
    double Aggressiveness,
    int IncomingCorrect,
    int IncomingCount,
    double IncomingAccuracy,
    double IncomingMacroF1,
    int FinalCorrect,
    int FinalCount,
    double FinalAccuracy,
    double FinalMacroF1,
    double WorstStreamFinalAccuracy,
    AdaptiveLexicalConfiguredMetrics ConfiguredIncoming,
    AdaptiveLexicalConfiguredMetrics ConfiguredFinal,
    double WorstStreamConfiguredFinalAccuracy,
    double TrainingSeconds,
    double MaximumTrainingSeconds,
    double InferenceSeconds,
    IReadOnlyList<AdaptiveLexicalAggressivenessStreamResult> Streams,
    IReadOnlyList<AdaptiveLexicalAggressivenessDecision> Decisions,
    bool ClassWeighted = false,
    int ReplayEpochs = 5,
    double CharacterNgramWeight = 0.15,
    double LayoutScale = 1.0);
