namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>
/// Outcome of one optimization script run, with its exit code and captured output.
/// </summary>
public sealed record BertOptimizationProcessResult(
    bool Success,
    bool TimedOut,
    int ExitCode,
    TimeSpan Elapsed,
    string OutputFolder,
    string StandardOutput,
    string StandardError);
