using System;

namespace Brateria.Enterprise.Repository.Entities;

/// <summary>
/// Text hashes of a document within a dossier (table dup.ExactMatchDocuments).
/// </summary>
public class ExactMatchDocument
{
    public long DocumentId { get; set; }
    public long DossierId { get; set; }
    public byte[] NormalizedTextHash { get; set; } = [];
    public byte[] RawTextHash { get; set; } = [];
    public int OriginalTextLength { get; set; }
    public int NormalizedTextLength { get; set; }
    public DateTime CreatedAt { get; set; }
}
