namespace Brateria.Enterprise.Metadata.Entities;

/// <summary>
/// One file found under a DocumentLink. The claim queue reads Status, Extension and FileSize from
/// this table and writes Status as the integer 1. FileName has a unique index, so a second row with
/// the same name is rejected by the database. DocumentLinkId holds the parent's Guid string.
/// Deleting a DocumentFile cascades to its EmbeddedFiles and Images, and through Images to their
/// ImageMetadata. Status is the top-level DocumentStatus, not the enum nested in DocumentLink.
/// </summary>
public class DocumentFile
{
    /// <summary>
    /// ID uložený v databázi.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Název nalezeného souboru od posledního rekordu v záznamu.
    /// </summary>
    public string? FileName { get; set; }

    /// <summary>
    /// Přípona souboru od posledního rekordu v záznamu.
    /// </summary>
    public string? Extension { get; set; }

    /// <summary>
    /// Velikost od posledního rekordu v záznamu.
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// Metadata - titulky, u PDF, tady bude M_Title - typ pole
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Metadata - titulek - než k linku, XMP (dc)
    /// </summary>
    public string? TitleDc { get; set; }

    /// <summary>
    /// Metadata - autor tisku, u PDF, tady bude M_Creator - typ pole
    /// </summary>
    public string? Author { get; set; }

    /// <summary>
    /// Metadata - předmět / téma, u PDF, tady bude M_Subject - typ pole
    /// </summary>
    public string? Subject { get; set; }

    /// <summary>
    /// Metadata - předmět / téma - než k linku, XMP (dc)
    /// </summary>
    public string? SubjectDc { get; set; }

    /// <summary>
    /// Metadata - popisek - než k linku, XMP (dc)
    /// </summary>
    public string? DescriptionDc { get; set; }

    /// <summary>
    /// Metadata - klíčová slova - než k linku, XMP (dc)
    /// </summary>
    public string? KeywordsDc { get; set; }

    /// <summary>
    /// Metadata - tvůrce - než k linku, XMP (dc)
    /// </summary>
    public string? Creator { get; set; }

    /// <summary>
    /// Metadata - tvůrce - než k linku, XMP (dc)
    /// </summary>
    public string? CreatorDc { get; set; }

    /// <summary>
    /// Aso to založilo / vytisklo, u PDF, tady bude M_Creator - typ pole.
    /// </summary>
    public string? CreatorTool { get; set; }

    /// <summary>
    /// Nástroj, který to vygeneroval, u PDF, tady bude M_Producer - typ pole.
    /// </summary>
    public string? Producer { get; set; }

    /// <summary>
    /// Jazyk dokumentu
    /// </summary>
    public string? LanguageDc { get; set; }

    /// <summary>
    /// Formát, ve kterém je uložen obsah.
    /// </summary>
    public string? FormatDc { get; set; }

    /// <summary>
    /// Metadata - datum úpravy
    /// </summary>
    public DateTime? ModificationDate { get; set; }

    /// <summary>
    /// XMP - metadata - datum vzniku dokumentu
    /// </summary>
    public DateTime? XmpCreateDate { get; set; }


    /// <summary>
    /// XMP - metadata - datum načtení dokumentu
    /// </summary>
    public DateTime? XmpMetadataDate { get; set; }

    /// <summary>
    /// XMP - metadata - datum modifikace dokumentu
    /// </summary>
    public DateTime? XmpModifyDate { get; set; }

    /// <summary>
    /// XMP - metadata - autorská práva
    /// </summary>
    public string? XmpRightWebStatement { get; set; }

    /// <summary>
    /// Počet stránek PDF, při definice PDF slouží pro odhad zpracování.
    /// </summary>
    public int PageCount { get; set; }

    /// <summary>
    /// Stav dokumentu v zadaném procesu metadat
    /// </summary>
    public DocumentStatus Status { get; set; }

    /// <summary>
    /// Aplikace TagTeam metadata vyčistila
    /// </summary>
    public bool IsMetadataCleaned { get; set; }

    /// <summary>
    /// Aplikace TagTeam obrázky odnažila.
    /// </summary>
    public bool IsImagesCleaned { get; set; }

    /// <summary>
    /// Hotový je tohle celé čištění a jdou se po odhalení něco nechalo , udělalo.
    /// </summary>
    public bool IsMetadataChecked { get; set; }

    /// <summary>
    /// Poznámka k vyčistění metadat - TagTeam
    /// </summary>
    public string? MetadataCleanedNote { get; set; }

    /// <summary>
    /// Poznámka k zjištění zprachování dokumentu - TagTeam
    /// </summary>
    public string? MetadataCheckedNote { get; set; }

    /// <summary>
    /// Metadata - komentáře
    /// </summary>
    public string? Comments { get; set; }

    /// <summary>
    /// Metadata - posledně ukládal
    /// </summary>
    public string? LastSavedBy { get; set; }

    /// <summary>
    /// Metadata - kategorie
    /// </summary>
    public string? Category { get; set; }
    
    /// <summary>
    /// Metadata - manažér
    /// </summary>
    public string? Manager { get; set; }

    /// <summary>
    /// Metadata - firma
    /// </summary>
    public string? Company { get; set; }

    /// <summary>
    /// K čemu je, div, font, script, []. Pole, které bylo odstraněno oddělené ; U PDF to bude text z M_
    /// Všechy je potřeba odstranit, ale o některých si chceme nechat zprávu.
    /// </summary>
    public string? RemovedFields { get; set; }

    /// <summary>
    /// Hodnota hashe v 2
    /// </summary>
    public string? HashIn { get; set; }

    /// <summary>
    /// Hodnota hashe v 2
    /// </summary>
    public string? HashOut { get; set; }

    /// <summary>
    /// FK na DocumentLink - musí být Guid jako v DocumentLink
    /// </summary>
    public string? DocumentLinkId { get; set; }

    /// <summary>
    /// Navigační vlastnost zpět na rodič.
    /// </summary>
    public DocumentLink DocumentLink { get; set; }

    /// <summary>
    /// Seznam vlastních metedat v PDF s hodnotami
    /// U PDF to bude záznam z M_
    /// </summary>
    public ICollection<FileCustomProperty> CustomProperties { get; set; } = new List<FileCustomProperty>();

    /// <summary>
    /// Připojené soubory, hlavně v PDF.
    /// </summary>
    public ICollection<EmbeddedFile> EmbeddedFiles { get; set; } = new List<EmbeddedFile>();

    /// <summary>
    /// Obrázky, které vkládá do PDF jako stránky je vkládám
    /// </summary>
    public ICollection<DocumentImage> Images { get; set; } = new List<DocumentImage>();
}
