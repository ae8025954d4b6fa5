/*
 * Defines two immutable positional records, compared by value, that carry benchmark results per
 * cycle and per label.
 */
namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Holds one cycle's counts, timings in seconds, probe results and cache counters, identified by
/// variant, scenario, seed and cycle.
/// </summary>
public sealed record BenchmarkCycleResult(
    string Variant,
    string Scenario,
    int Seed,
    int Cycle,
    int TrainingDocumentsBefore,
    int FeedbackDocuments,
    int Correct,
    int Incorrect,
    int CorrectionsBelowThreshold,
    int CorrectionsAboveThreshold,
    int CorrectBelowThresholdApprovals,
    int ReviewActions,
    double Accuracy,
    double TrainingSeconds,
    double FlowSeconds,
    double InferenceSeconds,
    double DocReviewSeconds,
    double ProbeAccuracy,
    int ProbeCorrect,
    int ProbeCount,
    long ClassifierCacheHits,
    long ClassifierCacheMisses,
    string ModelSnapshotFolder);

/// <summary>
/// Holds per-label precision, recall and F1 with support; Cycle is nullable, so a row need not
/// belong to one cycle.
/// </summary>
public sealed record BenchmarkTypeMetric(
    string Variant,
    string Scenario,
    int Seed,
    string Set,
    int? Cycle,
    string Label,
    int Support,
    double Precision,
    double Recall,
    double F1);
