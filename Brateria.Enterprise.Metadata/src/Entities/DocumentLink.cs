namespace Brateria.Enterprise.Metadata.Entities;

/// <summary>
/// A document page on a site, keyed by the Guid string that DocumentFile.DocumentLinkId refers to.
/// </summary>
public class DocumentLink
{
    public string Guid { get; set; }

    public string XmlUrl { get; set; }

    /// <summary>
    /// Informace
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// Datum uploadu souboru na web
    /// </summary>
    public DateTime UploadDate { get; set; }

    /// <summary>
    /// Offset v okamžiku uložení
    /// </summary>
    public int Offset { get; set; }

    /// <summary>
    /// Stránka v okamžiku uložení dokumentu.
    /// </summary>
    public int DocumentPageIndex { get; set; }

    /// <summary>
    /// Canonical link - je to tam proto, aby se dokumenty nemně zkontrolovaly podle jména.
    /// Protože název může přijít a zmizet z důvodu vypadnutí prvku na webu.
    /// </summary>
    public string Canonical { get; set; }

    /// <summary>
    /// Odborový dohled - hledá se quelleangabe_normalized
    /// </summary>
    public string AuthoritiesDepartment { get; set; }

    /// <summary>
    /// Konečný typ LegalDocument, Platform - tam se toho nenajde nic.
    /// Hledá se v seznamu dokumentů prvn div .accordion_top-link
    /// </summary>
    public string Type { get; set; }

    public string SubType { get; set; }

    /// <summary>
    /// This is the nested DocumentLink.DocumentStatus. It names 2 Downloaded and adds NoFiles = 3.
    /// It is a different type from Entities.DocumentStatus and does not convert to it without a
    /// cast.
    /// </summary>
    public DocumentStatus Status { get; set; }

    public LinkTypes LinkType { get; set; }

    /// <summary>
    /// Number of file records before inspecting files directly
    /// </summary>
    public int InitialFileCount { get; set; }

    /// <summary>
    /// How many files were actually present on the document page (0 if metadata extraction skipped)
    /// </summary>
    public int ExtractedFileCount { get; set; }

    public string? Note { get; set; }

    /// <summary>
    /// FK called siteId
    /// </summary>
    public int SiteId { get; set; }

    /// <summary>
    /// Navigation property back to parent object - 
    /// uses SiteId which must be the same as Id in Site.
    /// </summary>
    public Site? Site { get; set; }

    /// <summary>
    /// All DocumentFile files associated with this DocumentLink.
    /// EF will set each child's DocumentLinkId to this entry's Guid.
    /// </summary>
    public ICollection<DocumentFile> DocumentFiles { get; set; } = new List<DocumentFile>();

    /// <summary>
    /// Stored as its integer value, so renumbering members changes the meaning of existing rows.
    /// </summary>
    public enum DocumentStatus
    {
        Failed = -1,
        NotStarted = 0,
        InProgress = 1,
        Downloaded = 2,
        NoFiles = 3
    }

    public enum LinkTypes
    {
        Unknown = 0,
        IntroductionHref = 1,
        FilesOnDocumentFiles = 2,
        /// <summary>
        /// No explicit value, so this member takes 3.
        /// </summary>
        FilesFromJsonContent
    }
}
