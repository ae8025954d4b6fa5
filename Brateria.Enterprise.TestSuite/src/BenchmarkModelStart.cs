namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Initial model state for a benchmark.
/// </summary>
public enum BenchmarkModelStart
{
    /// <summary>
    /// Cold is zero and therefore the default for unset values.
    /// </summary>
    Cold = 0,
    Snapshot = 1
}
