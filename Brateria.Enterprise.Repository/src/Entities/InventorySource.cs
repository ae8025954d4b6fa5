using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Repository.Entities;

/// <summary>
/// Where documents come from (a folder root, mailbox, PST...). Unique per SourceType and
/// SourceIdentifierHash.
/// </summary>
public class InventorySource
{
    public long Id { get; set; }
    public InventorySourceType SourceType { get; set; }
    public string? SourceIdentifier { get; set; }
    public byte[]? SourceIdentifierHash { get; set; }
    public string? Name { get; set; }
    public string? Location { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    // Navigation properties
    public ICollection<DocumentFolder> DocumentFolders { get; set; } = [];
    public ICollection<Document> Documents { get; set; } = [];
}
