/*
 * Enums for inventory workflow options and operation states, all with explicit values; the
 * FolderHashCalculationMode members carry Description attributes that hold display text.
 */
namespace Brateria.Enterprise.Repository.Workflows;

public enum FolderHashCalculationMode
{
    [System.ComponentModel.Description("Missing folder hashes only")]
    Missing = 0,

    [System.ComponentModel.Description("Recalculate all folder hashes")]
    All = 1
}

public enum InventoryOperationState
{
    Prepared = 0,
    Running = 1,
    Completed = 2,
    Cancelled = 3,
    Failed = 4,
    Interrupted = 5
}

/// <summary>
/// Values start at 1, so default(InventoryQueryAction) equals 0 and names no action.
/// </summary>
public enum InventoryQueryAction
{
    Collection = 1,
    ProcessState = 2,
    AddTags = 3,
    RemoveTags = 4,
    AddLabel = 5,
    RemoveLabel = 6,
    Delete = 7,
    RecoverProcessing = 8
}

public enum InventoryTagMutation
{
    Add = 0,
    Remove = 1
}

public enum InventoryTagTargetType
{
    Document = 0,
    DocumentFolder = 1
}
