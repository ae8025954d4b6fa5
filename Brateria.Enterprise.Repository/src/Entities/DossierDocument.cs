/*
 * A link row between one dossier and one document, with the time the link was added.
 */
using System;

namespace Brateria.Enterprise.Repository.Entities;

public class DossierDocument
{
    public long DossierId { get; set; }
    public long DocumentId { get; set; }
    public DateTime AddedAt { get; set; }

    // Navigation properties
    public Dossier Dossier { get; set; } = null!;
    public Document Document { get; set; } = null!;
}
