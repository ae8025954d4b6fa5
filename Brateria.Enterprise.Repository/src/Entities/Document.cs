/*
 * Entity for one inventoried file: where it came from, its identity and content hashes, its
 * classification, its current workflow step and state, its duplicate links, and navigation
 * properties to related rows.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Repository.Entities;

public class Document
{
    public long Id { get; set; }
    public Guid? ExternalId { get; set; }
    public long InventorySourceId { get; set; }
    public long? DocumentFolderId { get; set; }
    public long? ParentDocumentId { get; set; }
    public string? SourceItemId { get; set; }
    public byte[]? SourceItemIdHash { get; set; }
    public string? DocumentVersion { get; set; }
    public long? CollectionId { get; set; }
    public byte[]? Hash { get; set; }
    public byte[]? NormalizedTextHash { get; set; }
    public string? FileName { get; set; }
    public string? Extension { get; set; }
    public long FileSize { get; set; }
    public DateTime? DateCreated { get; set; }
    public DateTime? DateModified { get; set; }
    public string? Title { get; set; }
    public string? DMDossierId { get; set; }
    public string? DMDocumentId { get; set; }
    public long? DocumentTypeId { get; set; }
    public long? DocumentSubTypeId { get; set; }
    /// <summary>
    /// ProcessStepClaimHelper matches this together with State when marking claimed documents as
    /// Error, so only rows at the expected step and in the expected state change.
    /// </summary>
    public long? ProcessStepId { get; set; }

    /// <summary>Lifecycle state persisted on the `Documents.State` column.</summary>
    public DocumentState State { get; set; }
    /// <summary>
    /// On that error path this receives the failure text cut to 4000 characters, while UpdatedAt
    /// and ProcessedAt both get the same UTC time.
    /// </summary>
    public string? ErrorMessage { get; set; }
    public bool? IsDuplicate { get; set; }
    /// <summary>
    /// Nullable ids of another Document, whose matching navigations are IsExactDuplicateOf and
    /// IsTextDuplicateOf below.
    /// </summary>
    public long? IsExactDuplicateOfId { get; set; }
    public long? IsTextDuplicateOfId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public DateTime? ProcessedAt { get; set; }

    // Navigation properties
    public InventorySource? InventorySource { get; set; }
    public DocumentFolder? DocumentFolder { get; set; }
    public Document? ParentDocument { get; set; }
    public DocumentCollection? Collection { get; set; }
    public DocumentType? DocumentType { get; set; }
    public DocumentSubType? DocumentSubType { get; set; }
    public ProcessStepDefinition? ProcessStep { get; set; }
    public Document? IsExactDuplicateOf { get; set; }
    public Document? IsTextDuplicateOf { get; set; }
    public DocumentProperties? Properties { get; set; }
    public ICollection<DossierDocument> DossierDocuments { get; set; } = [];
    public ICollection<Document> ChildDocuments { get; set; } = [];
    public ICollection<DocumentExport> Exports { get; set; } = [];
    public ICollection<DocumentExtraction> Extractions { get; set; } = [];
    /// <summary>
    /// The error path adds one DocumentStatusHistory row per changed document, recording the step
    /// and state before and after.
    /// </summary>
    public ICollection<DocumentStatusHistory> StatusHistory { get; set; } = [];
    /// <summary>
    /// Join rows to CustomTag, each carrying when the tag was assigned and by whom.
    /// </summary>
    public ICollection<DocumentCustomTag> CustomTags { get; set; } = [];
}
