/*
 * Holds one page of query output: the column names, the rows, counts of matching and returned
 * rows, and flags for more pages, truncated values and available ids.
 */
using System.Collections.Generic;

namespace Brateria.Enterprise.Portal.Data.Inventory;

public sealed class InventoryQueryResult
{
    public long MatchingCount { get; set; }
    public long RowCount { get; set; }
    public bool HasMore { get; set; }
    public bool HasTruncatedValues { get; set; }
    public int Page { get; set; }
    public bool HasDocumentIds { get; set; }
    public bool HasTargetIds { get; set; }
    public InventoryQueryTargetType TargetType { get; set; }
    public List<string> Columns { get; set; } = new();
    public List<InventoryQueryRow> Rows { get; set; } = new();
}
