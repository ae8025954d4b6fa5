/*
 * Defines the inputs for inventory actions. These are requests to tag or untag targets and to
 * change the step and state of documents, a history entry for a document, and the filter set that
 * InventoryQueryFilterCompiler.Compile turns into SQL.
 */
using System;
using System.Collections.Generic;
using Npgsql;
using NpgsqlTypes;
using Brateria.Enterprise.Repository.Entities;

namespace Brateria.Enterprise.Portal.Data.Inventory;

/// <summary>
/// Carries the chosen target type, the target ids and the tag ids. Remove marks whether the tags
/// are taken off rather than added.
/// </summary>
public sealed class InventoryBulkTagRequest
{
    public InventoryQueryTargetType TargetType { get; init; }
    public IReadOnlyCollection<long> TargetIds { get; init; } = Array.Empty<long>();
    public IReadOnlyCollection<long> CustomTagIds { get; init; } = Array.Empty<long>();
    public bool Remove { get; init; }
    public string? AssignedBy { get; init; }
}

public sealed class InventoryDocumentHistoryItem
{
    public long Id { get; set; }
    public long DocumentId { get; set; }
    public DateTime EventTime { get; set; }
    public string? FromProcessStep { get; set; }
    public string? ToProcessStep { get; set; }
    public DocumentState? FromState { get; set; }
    public DocumentState? ToState { get; set; }
    public string? User { get; set; }
    public string? Note { get; set; }
}

public sealed class InventoryBulkUpdateRequest
{
    public IReadOnlyCollection<long> DocumentIds { get; init; } = Array.Empty<long>();
    public long? ProcessStepId { get; init; }
    public DocumentState State { get; init; }
    public string? ChangedBy { get; init; }
}

/// <summary>
/// Empty lists and an empty Path add no condition when compiled, and Duplicates starts at All. The
/// TargetType default means a new filter set searches documents.
/// </summary>
public sealed class InventoryQueryFilters
{
    public InventoryQueryTargetType TargetType { get; set; } = InventoryQueryTargetType.Document;
    public List<DocumentState> States { get; set; } = new();
    public List<long> ProcessStepIds { get; set; } = new();
    public List<long> CollectionIds { get; set; } = new();
    public InventoryDuplicateFilter Duplicates { get; set; }
    public List<long> TagIds { get; set; } = new();
    public List<Guid> AccessLabelIds { get; set; } = new();
    public List<string> Extensions { get; set; } = new();
    public string Path { get; set; } = string.Empty;
    /// <summary>
    /// Switches Path from a trimmed substring match to an untrimmed, case-insensitive regex match.
    /// </summary>
    public bool UseRegex { get; set; }
}

/// <summary>
/// Which files a query keeps by their duplicate assessment (d."IsDuplicate").
/// </summary>
public enum InventoryDuplicateFilter
{
    /// <summary>
    /// The first member and so the default value; Compile adds no duplicate condition for it.
    /// </summary>
    All,
    Originals,
    Duplicates,
    Unassessed
}
