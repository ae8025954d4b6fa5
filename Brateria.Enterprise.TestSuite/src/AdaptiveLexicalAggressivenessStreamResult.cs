/*
 * Holds one run's incoming and final accuracy figures, configured metrics and timings, keyed by
 * aggressiveness, variant, scenario and seed.
 */
namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Callers may omit the last four parameters to take their defaults, and record equality compares
/// every field.
/// </summary>
public sealed record AdaptiveLexicalAggressivenessStreamResult(
	double Aggressiveness,
	string Variant,
	string Scenario,
	int Seed,
	int IncomingCorrect,
	int IncomingCount,
	double IncomingAccuracy,
	int FinalCorrect,
	int FinalCount,
	double FinalAccuracy,
	AdaptiveLexicalConfiguredMetrics ConfiguredIncoming,
	AdaptiveLexicalConfiguredMetrics ConfiguredFinal,
	double TrainingSeconds,
	double MaximumTrainingSeconds,
	double InferenceSeconds,
	bool ClassWeighted = false,
	int ReplayEpochs = 5,
	double CharacterNgramWeight = 0.15,
	double LayoutScale = 1.0);
