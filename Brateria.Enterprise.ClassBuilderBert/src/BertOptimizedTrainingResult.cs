namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>
/// Outcome of one optimized training pass over a model root. Attempted is false when the root was
/// not ready; ModelFolder is the published (or activated) model when Published is true.
/// </summary>
public sealed record BertOptimizedTrainingResult(
    bool Attempted,
    bool Published,
    string Message,
    string? ModelFolder,
    BertOptimizationProcessResult? ProcessResult);
