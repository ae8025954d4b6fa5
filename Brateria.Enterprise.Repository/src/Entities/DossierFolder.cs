/*
 * One node in a dossier's folder tree. A null ParentFolderId marks a top-level folder, and
 * Children holds the nodes directly below this one.
 */
using System.Collections.Generic;

namespace Brateria.Enterprise.Repository.Entities;

public class DossierFolder
{
    public long Id { get; set; }
    public long DossierId { get; set; }
    public long? ParentFolderId { get; set; }
    public string? NodeId { get; set; }
    public string? Name { get; set; }

    // Navigation properties
    public Dossier Dossier { get; set; } = null!;
    public DossierFolder? ParentFolder { get; set; }
    public ICollection<DossierFolder> Children { get; set; } = [];
}
