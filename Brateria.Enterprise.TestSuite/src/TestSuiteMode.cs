namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Mode in which the test suite runs.
/// </summary>
public enum TestSuiteMode
{
    /// <summary>
    /// Flow is zero and is the mode when none is set.
    /// </summary>
    Flow = 0,
    ClassificationBenchmark = 1,
    BertOptimizationBenchmark = 2
}
