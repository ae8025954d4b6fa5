/*
 * A named document category that owns its subtypes and is referenced by documents.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Repository.Entities;

public class DocumentType
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; }

    // Navigation properties
    public ICollection<DocumentSubType> SubTypes { get; set; } = [];
    public ICollection<Document> Documents { get; set; } = [];
}
