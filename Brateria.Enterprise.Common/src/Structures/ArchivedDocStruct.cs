/*
 * Entity holding one archived page string of up to 1000 characters, linked by BaseDocStructId to
 * the StatsExportDoc it belongs to.
 */
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace Brateria.Enterprise.Common.Structures;

[Serializable]
public class ArchivedDocStruct
{
    public ArchivedDocStruct()
    {
    }

    public ArchivedDocStruct(string page)
    {
        ArchivedDoc = page;
    }

    public int Id { get; set; }

    [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
    public string ArchivedDoc { get; set; }

    public int BaseDocStructId { get; set; }

    /// <summary>
    /// XmlSerializer skips this reference; the id above carries the link.
    /// </summary>
    [XmlIgnore]
    [Required]
    public virtual StatsExportDoc BaseDocStruct { get; set; }
}
