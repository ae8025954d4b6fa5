using Brateria.Enterprise.Repository.Entities;

namespace Brateria.Enterprise.Repository.Workflows;

/// <summary>
/// An inventory source to create or update; it is found by SourceType and the hash of
/// SourceIdentifier.
/// </summary>
public sealed record InventorySourceUpsertRow
{
    public InventorySourceType SourceType { get; init; }
    public string? SourceIdentifier { get; init; }
    public string? Name { get; init; }
    public string? Location { get; init; }
    public string? Description { get; init; }
    public bool IsActive { get; init; } = true;
}
