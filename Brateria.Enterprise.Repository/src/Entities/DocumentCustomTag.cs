/*
 * Join row linking one Document to one CustomTag by their ids, recording when the tag was assigned
 * and by whom.
 */
using System;

namespace Brateria.Enterprise.Repository.Entities;

public class DocumentCustomTag
{
    public long DocumentId { get; set; }
    public long CustomTagId { get; set; }
    public DateTime AssignedAt { get; set; }
    public string? AssignedBy { get; set; }

    // Navigation properties
    public Document Document { get; set; } = null!;
    public CustomTag CustomTag { get; set; } = null!;
}
