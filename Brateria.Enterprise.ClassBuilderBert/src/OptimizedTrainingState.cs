namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>
/// What the last published optimized training used: recipe, dataset and metrics hashes, and every
/// document id already trained on.
/// </summary>
internal sealed record OptimizedTrainingState(
    int SchemaVersion,
    string RecipeName,
    string DatasetHash,
    string MetricsHash,
    DateTime TrainedUtc,
    IReadOnlyCollection<string> AppliedDocumentIds)
{
    public static OptimizedTrainingState Empty { get; } =
        new(1, "", "", "", DateTime.MinValue, Array.Empty<string>());
}
