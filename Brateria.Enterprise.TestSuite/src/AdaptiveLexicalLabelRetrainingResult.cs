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
