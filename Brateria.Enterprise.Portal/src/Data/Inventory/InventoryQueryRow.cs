/*
 * Holds one result row, with its values by column name and the document or folder id it refers to.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Portal.Data.Inventory;

public sealed class InventoryQueryRow
{
    public long? DocumentId { get; set; }
    public long? DocumentFolderId { get; set; }
    /// <summary>
    /// Uses the document id when there is one, and otherwise the folder id.
    /// </summary>
    public long? TargetId => DocumentId ?? DocumentFolderId;
    public bool IsSelected { get; set; }
    /// <summary>
    /// Keys are compared case-insensitively, so GetValue("status") finds a "Status" column. A
    /// missing column gives null.
    /// </summary>
    public Dictionary<string, string?> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string? GetValue(string columnName) { return Values.TryGetValue(columnName, out var value) ? value : null; }
}
