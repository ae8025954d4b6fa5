namespace Brateria.Dossiers.Contracts.V1.File.Enums;

/// <summary>
/// Kind of file stored with a dossier document.
/// </summary>
public enum FileType
{
    Original = 0,
    Document = 1,
    Preview = 2,
    DocumentPreview = 3,
    Audit = 4,
    Metadata = 5
}
