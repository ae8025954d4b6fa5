/*
 * Immutable records holding benchmark results: one row per prediction, identified by variant,
 * scenario, seed, cycle, set and path, carrying its labels, confidence, threshold, correctness
 * flags, timing and ranked candidates.
 */
using System.Collections.Generic;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// One candidate label with each scorer's separate score beside the fused score.
/// </summary>
public sealed record BenchmarkRankedCandidate(
    string Label,
    double Confidence,
    double LexicalScore,
    double EmbeddingScore,
    double ClassifierScore,
    double RerankScore,
    double FusedScore);

/// <summary>
/// Threshold is nullable, so a row can have no threshold; TopN holds the candidates as a read-only
/// list.
/// </summary>
public sealed record BenchmarkPredictionRecord(
    string Variant,
    string Scenario,
    int Seed,
    int Cycle,
    string Set,
    string RelativePath,
    string ExpectedLabel,
    string PredictedLabel,
    string SuggestedLabel,
    string AppliedLabel,
    string LexicalSuggestedLabel,
    double LexicalConfidence,
    bool LexicalIsConfident,
    double Confidence,
    double? Threshold,
    string ThresholdSource,
    bool IsConfident,
    bool Correct,
    bool RequiresUserAction,
    bool CorrectionBelowThreshold,
    bool CorrectionAboveThreshold,
    double InferenceMilliseconds,
    BenchmarkComponentUsage Components,
    IReadOnlyList<BenchmarkRankedCandidate> TopN);
