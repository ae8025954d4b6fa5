namespace Brateria.Enterprise.Repository.Workflows;

/// <summary>
/// A collection row staged under its Collections column names and upserted by SourceId.
/// </summary>
public sealed record DocumentCollectionUpsertRow
{
    public required string SourceId { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = string.Empty;
    public string? Language { get; init; }
    public List<string>? Tags { get; init; }
    public Dictionary<string, object>? Metadata { get; init; }
    public DateTime? CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
}
