namespace Brateria.Enterprise.Repository.Workflows;

/// <summary>
/// A custom tag to create (Id 0) or update (Id of an existing tag).
/// </summary>
public sealed record CustomTagUpsertRow
{
    public long Id { get; init; }
    public string? Name { get; init; }
    public string? Description { get; init; }
    public bool IsActive { get; init; } = true;
}
