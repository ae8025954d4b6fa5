/*
 * Records one attempt to export a Document to an outside system: where it went, its id there, when
 * it happened, and whether it succeeded or failed with a message.
 */
using System;

namespace Brateria.Enterprise.Repository.Entities;

public class DocumentExport
{
    public long Id { get; set; }
    public long DocumentId { get; set; }
    public string? ExternalSystem { get; set; }
    public string? ExternalDocumentId { get; set; }
    public string? ExportLocation { get; set; }
    public DateTime ExportedAt { get; set; }
    public bool IsSuccessful { get; set; }
    public string? ErrorMessage { get; set; }

    // Navigation properties
    public Document Document { get; set; } = null!;
}
