namespace Brateria.Enterprise.Metadata.Entities;

/// <summary>
/// One image found in a DocumentFile. It is deleted with its file, and its ImageMetadata rows are
/// deleted with it. PageNumber and ImageIndex are both 1-based. A page can hold several images, so
/// ImageIndex may exceed the page count.
/// </summary>
public class DocumentImage
{
    /// <summary>
    /// ID stránky PDF, má vlastní ID, begin z nuly.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// FK na ID DocumentFiles
    /// </summary>
    public long DocumentFileId { get; set; }

    /// <summary>
    /// 1-based číslo stránky
    /// </summary>
    public int PageNumber { get; set; }

    /// <summary>
    /// Název obrázku
    /// </summary>
    public string? ImageName { get; set; }

    /// <summary>
    /// Keš pro připadnou rekonstrukci
    /// </summary>
    public bool IsReplaced { get; set; }

    /// <summary>
    /// 1 based index Na PDF může být více obrázků než stránek.
    /// </summary>
    public int ImageIndex { get; set; }

    /// <summary>
    /// Navigační vlastnost zpět na rodič.
    /// </summary>
    public DocumentFile? DocumentFile { get; set; }

    /// <summary>
    /// Metadata, která byla nalezena v obrázku
    /// </summary>
    public ICollection<ImageMetadata> Metadata { get; set; } = new List<ImageMetadata>();
}
