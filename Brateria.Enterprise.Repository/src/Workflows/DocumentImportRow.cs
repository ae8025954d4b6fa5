using Brateria.Enterprise.Repository.Entities;

namespace Brateria.Enterprise.Repository.Workflows;

/// <summary>
/// One document to import through the bulk upsert. Every property except CollectionSourceId is
/// staged under its Documents column name; CollectionSourceId resolves CollectionId from
/// Collections.SourceId. A null State, ProcessStepId or timestamp takes the import's default.
/// </summary>
public sealed record DocumentImportRow
{
    public Guid? ExternalId { get; init; }
    public long InventorySourceId { get; init; }
    public long? DocumentFolderId { get; init; }
    public long? ParentDocumentId { get; init; }
    public string? SourceItemId { get; init; }
    public string? DocumentVersion { get; init; }
    public long? CollectionId { get; init; }
    public string? CollectionSourceId { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string Extension { get; init; } = string.Empty;
    public byte[]? Hash { get; init; }
    public byte[]? NormalizedTextHash { get; init; }
    public long FileSize { get; init; }
    public DateTime? DateCreated { get; init; }
    public DateTime? DateModified { get; init; }
    public string? Title { get; init; }
    public string? DMDossierId { get; init; }
    public string? DMDocumentId { get; init; }
    public long? DocumentTypeId { get; init; }
    public long? DocumentSubTypeId { get; init; }
    public long? ProcessStepId { get; init; }
    public DocumentState? State { get; init; }
    public string? ErrorMessage { get; init; }
    public DateTime? CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
    public DateTime? ProcessedAt { get; init; }
}
