/*
 * Entity for one folder found in an inventory source: its identity within the source, path and
 * content hashes with the time they were computed, inventory status and error, and timestamps.
 * Folders nest through ParentDocumentFolderId and ChildDocumentFolders, and each folder holds
 * Documents and tag join rows.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Repository.Entities;

public class DocumentFolder
{
    public long Id { get; set; }
    public long InventorySourceId { get; set; }
    public long? ParentDocumentFolderId { get; set; }
    public string? InventoryAccessLabel { get; set; }
    /// <summary>
    /// The private setter means code outside this class cannot assign it, though EF Core can still
    /// fill it when loading rows.
    /// </summary>
    public string? SelectionListSearchName { get; private set; }
    public string? SourceItemId { get; set; }
    public byte[]? SourceItemIdHash { get; set; }
    public string? RelativePath { get; set; }
    public byte[]? PathHash { get; set; }
    public byte[]? ContentHash { get; set; }
    public DateTime? ContentHashCalculatedAt { get; set; }
    public DocumentFolderInventoryStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime? DateCreated { get; set; }
    public DateTime? DateModified { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public DateTime? LastCheckedAt { get; set; }
    public DateTime? ProcessedAt { get; set; }

    // Navigation properties
    public InventorySource? InventorySource { get; set; }
    public DocumentFolder? ParentDocumentFolder { get; set; }
    public ICollection<DocumentFolder> ChildDocumentFolders { get; set; } = [];
    public ICollection<Document> Documents { get; set; } = [];
    public ICollection<DocumentFolderCustomTag> CustomTags { get; set; } = [];
}
