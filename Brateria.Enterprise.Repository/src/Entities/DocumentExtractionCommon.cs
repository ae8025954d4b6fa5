/*
 * Holds a fixed set of commonly extracted fields for a Document as typed columns, with no Id of
 * its own, only DocumentId, unlike the name/value rows of DocumentExtraction.
 */
using System;

namespace Brateria.Enterprise.Repository.Entities;

public class DocumentExtractionCommon
{
    public long DocumentId { get; set; }
    public string? DocumentNumber { get; set; }
    public string? CaseNumber { get; set; }
    public string? Subject { get; set; }
    public string? Sender { get; set; }
    public string? Recipient { get; set; }
    public DateTime? DocumentDate { get; set; }
    public DateTime ExtractedAt { get; set; }

    // Navigation properties
    public Document Document { get; set; } = null!;
}
