/*
 * Declares named choices as enums with explicit numbers, so each member keeps its value even if
 * members are reordered. FinalizeLogic adds a readable Description to each member except Copy.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Common.Interfaces;

public enum AlternativeSortTypes
{
    BestOf = 0,
    FirstOf = 1,
    LastOf = 2
}

public enum AnchorDistanceLogic
{
    Within = 0,
    On = 1,
    Outside = 2
}

public enum AnchorPositions
{
    N = 0,
    NE = 1,
    NW = 2,
    S = 3,
    SE = 4,
    SW = 5,
    E = 6,
    W = 7,
    C = 8
}

/// <summary>
/// Dictionary is 0, so an unset DatabaseTypes value (default) is Dictionary, not None.
/// </summary>
public enum DatabaseTypes
{
    Dictionary = 0,
    LocalDatabase = 1,
    RelationalDatabase = 2,
    // No database (a lookup rule without one never validates).
    None = -1
}

public enum DestinationTypes
{
    Fixed = 0,
    Dynamic = 1
}

public enum FieldDataTypes
{
    Text = 0,
    Numeric = 1,
    Boolean = 2
}

public enum FieldFormatterTypes
{
    Simple = 0,
    Date = 1,
    Script = 2,
    Amount = 3
}

public enum FieldTypes
{
    Document = 0,
    Batch = 1
}

/// <summary>
/// Per the descriptions, 4 and 5 are the permanent variants of 1 and 2. MoveToMailFolder (3) sits
/// between them.
/// </summary>
public enum FinalizeLogic
{
    [Description("No action")]
    None = 0,
    [Description("Always deleted")]
    DeleteAlways = 1,
    [Description("Deleted on successfull import only")]
    DeleteSuccessOnly = 2,
    [Description("Move to specified Mail folder")]
    MoveToMailFolder = 3,
    [Description("Always permanently deleted")]
    PermDeleteAlways = 4,
    [Description("Deleted permanently on successfull import only")]
    PermDeleteSuccessOnly = 5,
    /// <summary>
    /// Copy has no Description attribute, so code that reads descriptions finds none for it.
    /// </summary>
    Copy = 6
}

public enum FlowConditionTypes
{
    None = 0,
    ExtractionField = 1,
    Script = 2,
}

/// <summary>
/// Error is 0, so an unset value means Error rather than UseExisting.
/// </summary>
public enum FolderExistsActions
{
    Error = 0,
    UseExisting = 1
}
