/*
 * Summarizes one variant, scenario and seed run by pairing baseline and retrained correct counts
 * and accuracies with parity-mismatch, review and label-change counts and retraining time.
 */
namespace Brateria.Enterprise.TestSuite;

public sealed record AdaptiveLexicalLabelRetrainingStreamResult(
    string Variant,
    string Scenario,
    int Seed,
    int ProbeCount,
    int SnapshotParityMismatches,
    int ReviewedProbeObservations,
    int HistoryLabelsChanged,
    int BaselineCorrect,
    int RetrainedCorrect,
    double BaselineAccuracy,
    double RetrainedAccuracy,
    double AccuracyDelta,
    double RetrainingSeconds);
