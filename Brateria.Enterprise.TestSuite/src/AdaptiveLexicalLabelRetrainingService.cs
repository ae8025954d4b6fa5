namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Holds the measured regeneration of the lexical classifier from stored review labels
/// and its comparison with the packaged temporal classifier.
/// </summary>
public sealed record AdaptiveLexicalLabelRetrainingResult(
	string Method,
	string Limitation,
	int StreamCount,
	int ProbeCount,
	int SnapshotParityMismatches,
	double SnapshotParity,
	int ReviewedProbeObservations,
	int HistoryLabelsChanged,
	int BaselineCorrect,
	int RetrainedCorrect,
	double BaselineAccuracy,
	double RetrainedAccuracy,
	double AccuracyDelta,
	double RetrainingSeconds,
	IReadOnlyList<AdaptiveLexicalLabelRetrainingStreamResult> Streams,
	IReadOnlyList<AdaptiveLexicalLabelRetrainingPrediction> ChangedPredictions);

/// <summary>
/// Summarizes the review-label retraining result for one long-running stream.
/// </summary>
public sealed record AdaptiveLexicalLabelRetrainingStreamResult(
	string StreamId,
	int ProbeCount,
	int ReviewedProbeObservations,
	int HistoryLabelsChanged,
	int BaselineCorrect,
	int RetrainedCorrect);

/// <summary>
/// Describes a reviewed probe whose retrained counterfactual label changed.
/// </summary>
public sealed record AdaptiveLexicalLabelRetrainingPrediction(
	string StreamId,
	string AsOf,
	string TrueLabel,
	string BaselineLabel,
	string RetrainedLabel);
