namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Scope used when selecting adaptive aggressiveness.
/// </summary>
public enum AdaptiveAggressivenessSelectorScope
{
    /// <summary>
    /// Baseline is zero, so an unset scope falls back to it.
    /// </summary>
    Baseline = 0,
    Challenger = 1,
    Global = 2,
    BaselineLabel = 3,
    DisagreementPair = 4,
    Oracle = 5
}
