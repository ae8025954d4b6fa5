namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>
/// One run of the optimization script: its mode ("train", ...), the request JSON it reads, the
/// folder it publishes to, and the longest time it may take.
/// </summary>
public sealed record BertOptimizationProcessRequest(
    string Mode,
    string RequestFile,
    string OutputFolder,
    TimeSpan Timeout);
