/*
 * Entity recording one attachment name of up to 1000 characters, optionally linked to an
 * ImportedObject; a null ImportedObjectId leaves it unlinked.
 */
using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Common.Structures;

[Serializable]
public class Attachments
{
    public int Id { get; set; }

    [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")]
    public string AttachmentName { get; set; }

    public int? ImportedObjectId { get; set; }
    public virtual ImportedObject ImportedObject { get; set; }
}
