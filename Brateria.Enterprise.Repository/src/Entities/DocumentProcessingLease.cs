using System;

namespace Brateria.Enterprise.Repository.Entities;

/// <summary>
/// A time-limited claim on one document: who holds it, until when, and the step and state to
/// restore when it runs out.
/// </summary>
public class DocumentProcessingLease
{
    public long DocumentId { get; set; }
    public Guid Token { get; set; }
    public string Owner { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
    public long SourceProcessStepId { get; set; }
    public DocumentState SourceState { get; set; }
    public long TargetProcessStepId { get; set; }
}
