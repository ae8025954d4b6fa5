/*
 * Records one transition of a document to a new state, with the optional earlier step and state,
 * who made it, when, and a note.
 */
using System;

namespace Brateria.Enterprise.Repository.Entities;

/// <summary>
/// One state or step change of a document.
/// </summary>
public class DocumentStatusHistory
{
    public long Id { get; set; }
    public long DocumentId { get; set; }
    public long? FromProcessStepId { get; set; }
    public long? ToProcessStepId { get; set; }
    /// <summary>
    /// FromState and both step ids are nullable, so an entry can have no prior state, but ToState
    /// is always required.
    /// </summary>
    public DocumentState? FromState { get; set; }
    public DocumentState ToState { get; set; }
    public string? Note { get; set; }
    public string? ChangedBy { get; set; }
    public int? StatsProcessId { get; set; }
    public DateTime ChangedAt { get; set; }

    // Navigation properties
    public Document Document { get; set; } = null!;
}
