/*
 * One extracted field for a Document, stored as a name/value pair with an optional type label and
 * confidence score; a document can have many.
 */
using System;

namespace Brateria.Enterprise.Repository.Entities;

public class DocumentExtraction
{
    public long Id { get; set; }
    public long DocumentId { get; set; }
    public string FieldName { get; set; } = null!;
    public string? FieldValue { get; set; }
    public string? FieldType { get; set; }
    public double? Confidence { get; set; }
    public DateTime ExtractedAt { get; set; }

    // Navigation properties
    public Document Document { get; set; } = null!;
}
