using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
namespace Brateria.Enterprise.Common.Structures;

public sealed class ExactMatchDocument
{
    /// <summary>
    /// The key is supplied by the caller; the database generates none.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public Guid DocId { get; set; }

    public long DossierId { get; set; }

    public int OriginalTextLength { get; set; }
    public int NormalizedTextLength { get; set; }

    /// <summary>
    /// 64 characters hold a hex SHA-256 digest. The default is empty, not null.
    /// </summary>
    [MaxLength(64)]
    public string NormalizedTextHash { get; set; } = "";

    /// <summary>
    /// SHA256 of ExtInfo.Hash (file hash from nativ version)
    /// It is only set when the ExactMatchMode is set to RawHash.
    /// </summary>
    [MaxLength(64)]
    public string RawTextHash { get; set; } = "";

    public DateTime CreatedAt { get; set; }
}
