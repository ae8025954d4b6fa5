/*
 * Holds one custom tag as loaded for the inventory pages, together with its active flag and
 * timestamps.
 */
using System;

namespace Brateria.Enterprise.Portal.Data.Inventory;

public sealed class InventoryCustomTagItem
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// Inactive tags keep their name but get a suffix, so a tag named "X" with IsActive false shows
    /// as "X (inactive)".
    /// </summary>
    public string DisplayName => IsActive ? Name : Name + " (inactive)";
}
