/*
 * Abstract base for an exported document record. When an unmapped WorkflowDocument is attached,
 * media names, the original file name and archived pages come from it; otherwise the class's own
 * fields are used. The string setters truncate to the length their StringLength attribute allows,
 * so oversized values are cut rather than rejected.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Serialization;

namespace Brateria.Enterprise.Common.Structures;

[Serializable]
public abstract class StatsExportDoc
{
    private string _pageNote;
    private string _archivedOrgPage;
    private string _originalFileName;
    private ICollection<ArchivedDocStruct> _archivedImpPages;

    public StatsExportDoc()
    {
        // Starts with an empty set so ArchivedImpPages is not null before any assignment.
        _archivedImpPages = new HashSet<ArchivedDocStruct>();
    }

    public StatsExportDoc(WorkflowDocument doc) : this()
    {
        WorkflowDocument = doc;
    }


    public int Id { get; set; }

    public List<string> Media
    {
        get
        {
            if (WorkflowDocument == null)
                return [];

            return WorkflowDocument.Media.Select(p => p.FileName).ToList();
        }
    }


    [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
    public string PageNote
    {
        get => _pageNote;
        // Values of 1000 characters or more are cut to 1000, so a 1500-character note keeps its
        // first 1000; null stays null.
        set => _pageNote = value != null ? (value.Length >= 1000 ? value.Substring(0, 1000) : value) : value;
    }

    [StringLength(2000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 2000 characters")]
    public string ArchivedOrgPage
    {
        get => _archivedOrgPage;
        set => _archivedOrgPage = value != null ? (value.Length >= 2000 ? value.Substring(0, 2000) : value) : value;
    }

    [StringLength(2000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 2000 characters")]
    public string OriginalFileName
    {
        get
        {
            if (WorkflowDocument != null)
            {
                // A name containing "|" is returned whole, capped at 2000 characters; any other
                // name is reduced to its last path segment, e.g. "in/scan/a.pdf" gives "a.pdf".
                if (WorkflowDocument.OriginalFileName.Contains("|"))
                {
                    if (WorkflowDocument.OriginalFileName.Length < 2000)
                        return WorkflowDocument.OriginalFileName;

                    return WorkflowDocument.OriginalFileName.Substring(0, 2000);
                }

                return Path.GetFileName(WorkflowDocument.OriginalFileName);
            }

            return _originalFileName;
        }

        // Only the fallback field is set; while WorkflowDocument is attached, the getter ignores
        // it.
        set => _originalFileName = value != null ? (value.Length >= 2000 ? value.Substring(0, 2000) : value) : value;
    }

    public virtual ICollection<ArchivedDocStruct> ArchivedImpPages
    {
        get
        {
            // Returns the attached document's own collection, so adding pages through it changes
            // that document.
            if (WorkflowDocument != null) return WorkflowDocument.ArchivedMedia;

            return _archivedImpPages;
        }
        set => _archivedImpPages = value;
    }

    [NotMapped]
    public string ArchivedImpPageStructString
    {
        // Joins the ArchivedDoc strings with "|"; pages "p1" and "p2" give "p1|p2", and no pages
        // give an empty string.
        get { return string.Join("|", ArchivedImpPages.Select(p => p.ArchivedDoc)); }
    }

    public virtual int ExportId { get; set; }

    [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
    public string ExportName { get; set; }

    [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
    public string ExportClass { get; set; }

    [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
    public string ExportSubClass { get; set; }

    public string StatsExportDocType { get; set; }

    [XmlIgnore]
    [Required]
    public virtual StatsExportBatch StatsExportBatch { get; set; }

    [NotMapped] public WorkflowDocument WorkflowDocument { get; set; }
}
