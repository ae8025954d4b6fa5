/*
 * Defines one workflow step that documents sit in. SortOrder places the steps relative to each
 * other, and the two flags control creating documents and updating their metadata.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Repository.Entities;

public class ProcessStepDefinition
{
    public long Id { get; set; }
    public string? StepName { get; set; }
    public string? Description { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public bool CanCreate { get; set; }
    public bool CanUpdateMetadata { get; set; }
    public DateTime CreatedAt { get; set; }

    // Navigation properties
    public ICollection<Document> Documents { get; set; } = [];
}
