/*
 * Stores a named query as raw text with an active flag and timestamps. Nothing here parses or
 * checks the text.
 */
using System;

namespace Brateria.Enterprise.Repository.Entities;

/// <summary>
/// A saved inventory query (table InventoryQueries).
/// </summary>
public class InventoryQueryDefinition
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? QueryText { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
