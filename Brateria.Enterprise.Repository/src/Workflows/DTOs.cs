/*
 * Defines immutable, init-only row records that carry write inputs for document classification
 * updates, exports, dossier links and status history entries. Nullable members let a caller leave
 * a value unset. The records perform no validation themselves, and only ExternalSystem is required
 * at construction. As records, two rows with the same member values compare equal.
 */
using Brateria.Enterprise.Repository.Entities;

namespace Brateria.Enterprise.Repository.Workflows;

/// <summary>
/// Every member except DocumentId is nullable, so a row can carry any subset of classification
/// changes for one document.
/// </summary>
public sealed record DocumentClassificationUpdateRow
{
    public long DocumentId
    {
        get;
        init;
    }

    public long? DocumentTypeId
    {
        get;
        init;
    }

    public long? DocumentSubTypeId
    {
        get;
        init;
    }

    public long? ProcessStepId
    {
        get;
        init;
    }

    public DocumentState? State
    {
        get;
        init;
    }

    public string? ErrorMessage
    {
        get;
        init;
    }

    public DateTime? ProcessedAt
    {
        get;
        init;
    }

    public DateTime? UpdatedAt
    {
        get;
        init;
    }
}

public sealed record DocumentExportUpsertRow
{
    public long DocumentId
    {
        get;
        init;
    }

    /// <summary>
    /// The required modifier forces callers to set this in the object initializer, though an empty
    /// string is still accepted.
    /// </summary>
    public required string ExternalSystem
    {
        get;
        init;
    }

    public string? ExternalDocumentId
    {
        get;
        init;
    }

    public string? ExportLocation
    {
        get;
        init;
    }

    public DateTime? ExportedAt
    {
        get;
        init;
    }

    public bool IsSuccessful
    {
        get;
        init;
    }

    public string? ErrorMessage
    {
        get;
        init;
    }
}

public sealed record DocumentDossierLinkRow
{
    public long DossierId
    {
        get;
        init;
    }

    public long DocumentId
    {
        get;
        init;
    }

    public DateTime? AddedAt
    {
        get;
        init;
    }
}

public sealed record DocumentStatusHistoryWriteRow
{
    public long DocumentId
    {
        get;
        init;
    }

    public int? StatsProcessId
    {
        get;
        init;
    }

    public long? FromProcessStepId
    {
        get;
        init;
    }

    public DocumentState? FromState
    {
        get;
        init;
    }

    public long? ToProcessStepId
    {
        get;
        init;
    }

    /// <summary>
    /// Unlike FromState, the target state is not nullable, so an unset value defaults to the enum's
    /// zero value.
    /// </summary>
    public DocumentState ToState
    {
        get;
        init;
    }

    public string? Note
    {
        get;
        init;
    }

    public string? ChangedBy
    {
        get;
        init;
    }

    public DateTime? ChangedAt
    {
        get;
        init;
    }
}
