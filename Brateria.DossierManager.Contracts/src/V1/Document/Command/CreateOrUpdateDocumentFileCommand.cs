using System;
using Brateria.Dossiers.Contracts.V1.File.Enums;

namespace Brateria.DossierManager.Contracts.V1.Document.Command;

/// <summary>
/// Stores (or replaces) one file of the given kind with a dossier document.
/// </summary>
public class CreateOrUpdateDocumentFileCommand
{
    public Guid DocumentId { get; set; }
    public Guid ExternalTenantId { get; set; }
    public int DossierId { get; set; }
    public FileType FileType { get; set; }
}
