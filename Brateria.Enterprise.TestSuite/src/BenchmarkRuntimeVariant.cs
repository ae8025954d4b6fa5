namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Runtime variant used during a benchmark.
/// </summary>
public enum BenchmarkRuntimeVariant
{
    /// <summary>
    /// LexicalOnly is zero, so it is the default runtime variant.
    /// </summary>
    LexicalOnly = 0,
    ConfiguredContentMatch = 1
}
