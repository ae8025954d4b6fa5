using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;

namespace Brateria.Enterprise.Repository.Workflows;

/// <summary>
/// Describes the authoritative linked-source location for an inventory document.
/// </summary>
/// <remarks>
/// <para>
/// The remote source identity and the materialized working-copy path are related but not
/// interchangeable. Automatic SharePoint jobs must preserve this distinction so
/// the worker can download from the exact SharePoint drive/item without guessing from
/// display names or local file names.
/// </para>
/// <para>
/// SharePoint item identifiers, drive identifiers, and share identifiers can be empty
/// strings.
/// </para>
/// </remarks>
public sealed record InventoryDocumentLocation(
    InventorySourceType SourceType,
    string SourceIdentifier,
    string? SourceLocation,
    string? FolderRelativePath,
    string? SourceItemId,
    string LocalPath
);

/// <summary>
/// Represents an inventory document that has been claimed and materialized for local processing.
/// </summary>
public sealed record WorkflowClaimedDocument(
    long Id,
    InventoryDocumentLocation Location,
    string Extension,
    Document Document)
{
    /// <summary>
    /// Local working-copy path used by extraction/OCR. This is intentionally retained as a
    /// convenience property so existing processor code can remain concise, but it is not
    /// the source identifier and should not be treated as a SharePoint identity.
    /// </summary>
    public string Path => Location.LocalPath;
}

/// <summary>
/// Represents one asynchronous workflow state transition for one or more documents.
/// </summary>
/// <remarks>
/// Most workflow steps should keep the default status-history behavior enabled. Bulk loading
/// inventory from the Source UI is the deliberate exception: it updates hundreds or thousands
/// of <see cref="Document.WorkflowState" /> values and also needs batch/group ID stamping, so
/// it disables <see cref="WriteStatusHistory" /> and
/// <see cref="UpdateProcessedAt" /> to avoid unnecessary write volume. If imported rows can
/// already be searched/organized in Documents, use archive history to explain source movement.
/// </remarks>
public sealed record WorkflowTransitionRequest
{
    public Guid? ExpectedLeaseToken { get; init; }
    /// <summary>
    /// Marked required, so every object initializer must supply the IDs, though an empty collection
    /// still compiles.
    /// </summary>
    public required IReadOnlyCollection<long> DocumentIds { get; init; }
    public long? ExpectedProcessStepId { get; init; }
    public string? ExpectedProcessStepName { get; init; }
    public DocumentState? ExpectedState { get; init; }
    public long? ToProcessStepId { get; init; }
    public string? ToProcessStepName { get; init; }
    /// <summary>
    /// ToState has no initializer and is not required, so leaving it out yields the enum's zero
    /// value.
    /// </summary>
    public DocumentState ToState { get; init; }
    public string? ChangedBy { get; init; }
    public string? Note { get; init; }
    public int? StatsProcessId { get; init; }
    /// <summary>
    /// These three default to true, so a request that leaves them out still writes status history,
    /// stamps processed-at and keeps ClearErrorMessage on. A caller must set false explicitly, as
    /// the bulk inventory load does for the first two.
    /// </summary>
    public bool WriteStatusHistory { get; init; } = true;
    public bool UpdateProcessedAt { get; init; } = true;
    public bool ClearErrorMessage { get; init; } = true;
}

public sealed record WorkflowBulkOperationResult(
    int InsertedCount,
    int UpdatedCount,
    IReadOnlyList<long> AffectedDocumentIds)
{
    /// <summary>
    /// One shared instance with zero counts and no IDs. Since the record is immutable, it can be
    /// returned from every call that touches nothing.
    /// </summary>
    public static WorkflowBulkOperationResult Empty { get; } = new(0, 0, []);
}
