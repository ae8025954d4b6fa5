/*
 * Enums with explicit integer values, so reordering or inserting members does not change any
 * existing member's value.
 */
namespace Brateria.Enterprise.Repository.Entities;

public enum InventorySourceType
{
    FileSystem = 0,
    Pst = 1,
    Mailbox = 2,
    SharePointSite = 3,
    Other = 99
}

/// <summary>
/// No member equals 0, so default(DocumentState), as in an unset field, matches no named state.
/// </summary>
public enum DocumentState
{
    Error = -1,
    Ready = 1,
    Processing = 2,
    Completed = 3
}

public enum DocumentFolderInventoryStatus
{
    Pending = 0,
    Processing = 1,
    Processed = 2,
    Error = 3
}

public enum SelectionListArtifactKind
{
    WorkflowDocument = 0,
    PageImage = 1,
    OcrResults = 2,
    SourceDocument = 3,
    SupportingFile = 4,
    ViewPdf = 5
}
