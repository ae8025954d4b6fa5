using System.ComponentModel;

namespace Brateria.Enterprise.Common.Interfaces;

public enum AlternativeSortTypes
{
    BestOf = 0,
    FirstOf = 1,
    LastOf = 2,

    // Names the locators use: Desc and Confidence sort by confidence (best first), Inverse and
    // PositionDescending reverse the order.
    Desc = BestOf,
    Confidence = BestOf,
    Inverse = LastOf,
    PositionDescending = LastOf
}

public enum AnchorDistanceLogic
{
    Within = 0,
    On = 1,
    Outside = 2,

    // Names OcrReader and the locators use: the candidate lies within, at, or beyond the distance.
    MinimumDistance = Within,
    SmallerMinimum = Within,
    TargetDistance = On,
    Percentage = On,
    Absolute = On,
    MaximumDistance = Outside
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
    C = 8,

    // Names OcrReader uses: where the anchor lies seen from the candidate.
    North = N,
    NorthEast = NE,
    NorthWest = NW,
    South = S,
    SouthEast = SE,
    SouthWest = SW,
    East = E,
    West = W,
    Contained = C,

    // Names the locators use for where the candidate lies seen from the anchor (the mirror of the
    // above, as TrainableLocator and PersonLocator describe them).
    Right = W,
    Left = E,
    Top = S,
    Above = S,
    Bottom = N,
    Below = N,
    BottomRight = NW,
    TopLeft = SE,
    AboveLeft = SE
}

public enum DatabaseTypes
{
    Dictionary = 0,
    LocalDatabase = 1,
    RelationalDatabase = 2,
    Local = LocalDatabase,
    Relational = RelationalDatabase,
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
    Amount = 3,
    SimpleRules = Simple,
    // A script formatter pinned into a selection-list bundle (011 SelectionListScriptBundle).
    Post = Script
}

public enum FieldTypes
{
    Document = 0,
    Batch = 1,
    Normal = Document,
    // A field of a generated selection-list type (044 SelectionListDocumentTypeSynchronizer); a document field.
    NA = Document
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
    Copy = 6,

    // Other names the callers use; each means the member it is set to.
    Move = MoveToMailFolder,
    MailFolder = MoveToMailFolder,
    ReadAndDelete = DeleteAlways,
    Remove = DeleteAlways,
    DeleteObjectAlways = DeleteAlways,
    DeleteOnError = DeleteSuccessOnly,
    DeleteObjectOnSuccessOnly = DeleteSuccessOnly,
    DeleteOnCompleted = PermDeleteAlways,
    DeletePermanent = PermDeleteAlways,
    PermanentRejected = PermDeleteAlways,
    CopyAndDeleteObjectAlways = PermDeleteAlways,
    DeleteOnCompletedSoft = PermDeleteSuccessOnly,
    DeletePerMgmt = PermDeleteSuccessOnly,
    PermanentProcessed = PermDeleteSuccessOnly,
    CopyAndDeleteObjectOnSuccessOnly = PermDeleteSuccessOnly
}

public enum FlowConditionTypes
{
    None = 0,
    ExtractionField = 1,
    Script = 2,

    // Names the condition routes (002) use; each means the member it is set to.
    Always = None,
    Field = ExtractionField,
    ScriptCondition = Script
}

public enum FolderExistsActions
{
    Error = 0,
    UseExisting = 1
}
