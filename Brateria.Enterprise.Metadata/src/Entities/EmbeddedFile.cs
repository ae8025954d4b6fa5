namespace Brateria.Enterprise.Metadata.Entities;

/// <summary>
/// A file attached inside a DocumentFile. It is removed by cascade when that DocumentFile is
/// deleted.
/// </summary>
public class EmbeddedFile
{
    /// <summary>
    /// ID stránky PDF, má vlastní ID, begin z nuly.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Název souboru
    /// </summary>
    public string? FileName { get; set; }

    /// <summary>
    /// Pro export, pokud se povede
    /// </summary>
    public string? MimeType { get; set; }

    /// <summary>
    /// Jestli se povede doplnit informace.
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// FK navazující na rodič záznam v DocumentFile
    /// </summary>
    public long DocumentFileId { get; set; }

    /// <summary>
    /// Navigační vlastnost na rodiče - v tomto případě DocumentFile
    /// </summary>
    public DocumentFile? DocumentFile { get; set; }

    /// <summary>
    /// Popisek o obsahu toho souboru, jestli je toho více v A (ASname(souboru))
    /// </summary>
    public string? Description { get; set; }
}
