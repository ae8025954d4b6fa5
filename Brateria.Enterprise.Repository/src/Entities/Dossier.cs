/*
 * Groups documents through DossierDocument link rows and owns custom fields and a folder tree.
 * UpdatedAt is nullable, while CreatedAt is not.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Repository.Entities;

public class Dossier
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public string? ExternalId { get; set; }
    public string? FolderRootId { get; set; }
    public string? FolderOtherId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    // Navigation properties
    public ICollection<DossierCustomField> CustomFields { get; set; } = [];
    public ICollection<DossierDocument> DossierDocuments { get; set; } = [];
    public ICollection<DossierFolder> Folders { get; set; } = [];
}
