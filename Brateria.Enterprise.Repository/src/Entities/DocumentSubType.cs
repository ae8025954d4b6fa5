/*
 * A named subdivision of one DocumentType, linked through DocumentTypeId, that documents can
 * reference.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Repository.Entities;

public class DocumentSubType
{
    public long Id { get; set; }
    public long DocumentTypeId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; }

    // Navigation properties
    public DocumentType DocumentType { get; set; } = null!;
    public ICollection<Document> Documents { get; set; } = [];
}
