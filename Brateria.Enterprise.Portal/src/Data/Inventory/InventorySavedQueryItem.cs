/*
 * Holds one saved query with its name, description, query text, active flag and timestamps.
 */
using System;

namespace Brateria.Enterprise.Portal.Data.Inventory;

public sealed class InventorySavedQueryItem
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string QueryText { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
