namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Sampling scenario used during a benchmark.
/// </summary>
public enum BenchmarkSamplingScenario
{
    /// <summary>
    /// Natural is zero, so an unset scenario means natural sampling.
    /// </summary>
    Natural = 0,
    Balanced = 1
}
