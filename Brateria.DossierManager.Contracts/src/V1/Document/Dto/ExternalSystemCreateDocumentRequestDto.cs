using System;
using System.Collections.Generic;

namespace Brateria.DossierManager.Contracts.V1.Document.Dto;

/// <summary>
/// A document uploaded into a dossier on behalf of an external-system user.
/// </summary>
public class ExternalSystemCreateDocumentRequestDto
{
    public int DossierId { get; set; }
    public Guid? SubsetId { get; set; }
    public List<string> EXTSYS_Groups { get; set; }
    public Guid EXTSYS_IdPTenantId { get; set; }
    public string EXTSYS_Username { get; set; }
    public Guid? EXTSYS_VirtualTenantId { get; set; }
    public string MetadataFields { get; set; }
}
