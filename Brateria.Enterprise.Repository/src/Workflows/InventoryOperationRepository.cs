/*
 * Records for inventory query work. A versioned selection holds a target kind and a count. The
 * settings name the action and its optional parameters. An operation holds its state, those
 * settings, running counts and an optional error.
 */
using System.Data.Common;
using Npgsql;

namespace Brateria.Enterprise.Repository.Workflows;

public sealed record InventorySelection(Guid Id, long Version, int TargetKind, long Count);

public sealed record InventoryQueryActionSettings(
    InventoryQueryAction Action,
    long? CollectionId = null,
    long? ProcessStepId = null,
    int State = 1,
    long[]? Tags = null,
    Guid? InventoryId = null,
    Guid? LabelId = null,
    string? LabelName = null);

public sealed record InventoryOperation(
    Guid Id, InventoryOperationState State, InventoryQueryActionSettings Settings,
    long Selected, long Documents, long Folders, long Processed, long Changed, long Skipped, long Replacements,
    string? Error);
