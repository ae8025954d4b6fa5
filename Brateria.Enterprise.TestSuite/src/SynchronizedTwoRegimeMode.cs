namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Mode of the synchronized two-regime classification.
/// </summary>
public enum SynchronizedTwoRegimeMode
{
    /// <summary>
    /// LexicalOnly is zero, so an unset mode selects this regime.
    /// </summary>
    LexicalOnly = 0,
    ClassifierAboveThreshold = 1,
    ClassifierOnlyWhenLexicalUnconfident = 2
}
