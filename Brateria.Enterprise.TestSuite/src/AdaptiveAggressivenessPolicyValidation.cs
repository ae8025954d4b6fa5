/*
 * Immutable records for results of evaluating an adaptive aggressiveness policy: metrics sit
 * inside per-stream results, per-stream results are kept in an overall result, and folds record
 * the policy chosen for a held-out scenario and seed.
 */
using System.Collections.Generic;

namespace Brateria.Enterprise.TestSuite
{
    /// <summary>
    /// Accuracy is stored as given rather than computed from Correct and Count.
    /// </summary>
    public sealed record AdaptiveAggressivenessPolicyMetrics(
        int Correct,
        int Count,
        double Accuracy,
        int ConfidentErrors,
        int ReviewActions);

    /// <summary>
    /// Pairs Incoming and Final metrics for one scenario and seed.
    /// </summary>
    public sealed record AdaptiveAggressivenessPolicyStreamResult(
        string Scenario,
        int Seed,
        AdaptiveAggressivenessPolicyMetrics Incoming,
        AdaptiveAggressivenessPolicyMetrics Final,
        int IncomingDisagreements,
        int IncomingChallengerSelections,
        int FinalDisagreements,
        int FinalChallengerSelections);

    public sealed record AdaptiveAggressivenessPolicyResult(
        AdaptiveAggressivenessPolicyParameters Parameters,
        AdaptiveAggressivenessPolicyMetrics Incoming,
        AdaptiveAggressivenessPolicyMetrics Final,
        double WorstStreamFinalAccuracy,
        int IncomingDisagreements,
        int IncomingChallengerSelections,
        int FinalDisagreements,
        int FinalChallengerSelections,
        IReadOnlyList<AdaptiveAggressivenessPolicyStreamResult> Streams);

    /// <summary>
    /// SelectedPolicy holds a name string, not a parameters record.
    /// </summary>
    public sealed record AdaptiveAggressivenessCrossValidationFold(
        string HeldOutScenario,
        int HeldOutSeed,
        string SelectedPolicy,
        AdaptiveAggressivenessPolicyMetrics Incoming,
        AdaptiveAggressivenessPolicyMetrics Final);
}
