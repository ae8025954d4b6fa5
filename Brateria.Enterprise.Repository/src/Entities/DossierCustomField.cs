/*
 * A name and value attached to one dossier; the value is a plain string, so its type is not
 * checked.
 */
using System;

namespace Brateria.Enterprise.Repository.Entities;

public class DossierCustomField
{
    public long Id { get; set; }
    public long DossierId { get; set; }
    public string? FieldName { get; set; }
    public string? FieldValue { get; set; }
    public DateTime CreatedAt { get; set; }

    // Navigation properties
    public Dossier Dossier { get; set; } = null!;
}
