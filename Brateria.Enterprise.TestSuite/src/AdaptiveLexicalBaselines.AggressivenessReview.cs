/*
 * Immutable records that carry aggressiveness review results: aggregate metrics, and per-item rows
 * pairing a lexical and a configured label with their confidence flags.
 */
namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// The record only holds these values and does not check that Accuracy matches Correct over Count.
/// </summary>
public sealed record AdaptiveLexicalConfiguredMetrics(
    int Correct,
    int Count,
    double Accuracy,
    int ConfidentErrors,
    int ReviewActions);

/// <summary>
/// The last four parameters have defaults, so callers may leave them out and get 5 replay epochs, a
/// 0.15 character n-gram weight and a layout scale of 1.
/// </summary>
public sealed record AdaptiveLexicalAggressivenessDecision(
    double Aggressiveness,
    string Variant,
    string? Scenario,
    int Seed,
    int Cycle,
    string Set,
    string RelativePath,
    string ExpectedLabel,
    string LexicalLabel,
    bool LexicalIsConfident,
    string ConfiguredLabel,
    bool ConfiguredIsConfident,
    bool ClassWeighted = false,
    int ReplayEpochs = 5,
    double CharacterNgramWeight = 0.15,
    double LayoutScale = 1);
