namespace Brateria.Enterprise.Activities.Inventory.Services;

/// <summary>
/// One medium of a selection-list publication: its index in the document, its first global page
/// (1-based), its page count and, with keep-PDF, the ordinal of its published PDF artifact.
/// </summary>
public sealed class SelectionListPublicationMedium
{
    public int MediumIndex { get; set; }
    public int FirstPage { get; set; }
    public int PageCount { get; set; }
    public int? PdfOrdinal { get; set; }
}
