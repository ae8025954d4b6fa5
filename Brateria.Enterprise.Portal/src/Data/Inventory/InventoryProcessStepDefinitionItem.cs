/*
 * Describes one process step definition, with its name, optional description, active flag, a
 * SortOrder used for ordering, and its creation time.
 */
using System;

namespace Brateria.Enterprise.Portal.Data.Inventory;

public sealed class InventoryProcessStepDefinitionItem
{
    public long Id { get; set; }
    public string StepName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
}
