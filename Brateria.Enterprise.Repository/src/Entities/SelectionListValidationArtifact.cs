namespace Brateria.Enterprise.Repository.Entities;

/// <summary>
/// A file prepared for a validation input: the document, a page image, OCR results...
/// </summary>
public class SelectionListValidationArtifact
{
    public long DocumentId { get; set; }
    public long Revision { get; set; }
    public SelectionListArtifactKind Kind { get; set; }
    public int PageNumber { get; set; }
    public string StoragePath { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public long ByteLength { get; set; }
    public string ContentType { get; set; } = string.Empty;

    // Navigation properties
    public SelectionListValidationInput Input { get; set; } = null!;
}
