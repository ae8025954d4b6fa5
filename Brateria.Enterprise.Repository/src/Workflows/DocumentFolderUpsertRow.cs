using Brateria.Enterprise.Repository.Entities;

namespace Brateria.Enterprise.Repository.Workflows;

/// <summary>
/// A folder to create or update within one inventory source; it is found by SourceItemId, else
/// by RelativePath.
/// </summary>
public sealed record DocumentFolderUpsertRow
{
    public long InventorySourceId { get; init; }
    public long? ParentDocumentFolderId { get; init; }
    public string? SourceItemId { get; init; }
    public string? RelativePath { get; init; }
    public DocumentFolderInventoryStatus Status { get; init; }
}
