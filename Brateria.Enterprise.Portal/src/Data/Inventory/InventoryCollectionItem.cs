/*
 * Holds one collection record as read for the inventory pages, with its identifiers, texts,
 * optional language, timestamps and the number of documents in it.
 */
using System;

namespace Brateria.Enterprise.Portal.Data.Inventory;

public sealed class InventoryCollectionItem
{
    public long Id { get; set; }
    public string SourceId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? Language { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public int DocumentCount { get; set; }
}
