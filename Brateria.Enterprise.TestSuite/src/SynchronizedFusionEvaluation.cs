/*
 * Immutable records hold a fusion build's output, its scored metrics, per-phase and per-stream
 * results, and agreement policy parameters.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Brateria.Enterprise.TestSuite;

public sealed record SynchronizedFusionBuildResult(
    string BertRecipe,
    int ContentMatchPredictionCount,
    int BertPredictionCount,
    int IncomingJoined,
    int FinalProbeJoined,
    int IgnoredIntermediateProbes,
    IReadOnlyList<BenchmarkPredictionRecord> Predictions);

/// <summary>
/// Coverage and SelectiveAccuracy are stored beside their source counts; nothing here recomputes
/// them.
/// </summary>
public sealed record SynchronizedFusionMetrics(
    int Count,
    int Correct,
    double Accuracy,
    double MacroF1,
    int Confident,
    double Coverage,
    double SelectiveAccuracy,
    int ConfidentErrors,
    int ReviewActions,
    long OperationalCost,
    int ClassifierSelections);

public sealed record SynchronizedFusionPhaseResult(
    string Strategy,
    string Phase,
    SynchronizedFusionMetrics Metrics);

public sealed record SynchronizedAgreementPolicyParameters(
    SynchronizedAgreementConfidenceMode Mode,
    double MinimumBertConfidence)
{
    /// <summary>
    /// The threshold keeps at most three decimals without trailing zeros, so 0.8 gives "b0.8" and
    /// 0.12345 gives "b0.123".
    /// </summary>
    public string Name => $"agreement-{Mode.ToString().ToLowerInvariant()}-b{MinimumBertConfidence:0.###}";
}

public sealed record SynchronizedAgreementStreamResult(
    string Scenario,
    int Seed,
    SynchronizedFusionMetrics Incoming);
