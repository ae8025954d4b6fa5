using System;
using System.Collections.Generic;

namespace Brateria.Dossiers.Contracts.V1.Dossier.Query;

/// <summary>
/// Looks up a dossier by its case id on behalf of an external-system user.
/// </summary>
public class GetDossierByCaseIdQuery
{
    public string CaseId { get; set; }
    public List<string> EXTSYS_Groups { get; set; }
    public Guid EXTSYS_IdPTenantId { get; set; }
    public string EXTSYS_Username { get; set; }
    public Guid? EXTSYS_VirtualTenantId { get; set; }
}
