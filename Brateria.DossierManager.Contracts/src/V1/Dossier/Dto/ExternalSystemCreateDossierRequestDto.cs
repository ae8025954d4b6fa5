/*
 * Request for creating a dossier, with its case and applicant details, on behalf of an
 * external-system user.
 */
using System;
using System.Collections.Generic;

namespace Brateria.DossierManager.Contracts.V1.Dossier.Dto;

/// <summary>
/// A dossier created on behalf of an external-system user.
/// </summary>
public class ExternalSystemCreateDossierRequestDto
{
    public string DossierName { get; set; }
    public string CaseId { get; set; }
    public string ApplicantName { get; set; }
    /// <summary>
    /// A date with no time of day.
    /// </summary>
    public DateOnly Deadline { get; set; }
    public Guid WorkflowId { get; set; }
    /// <summary>
    /// Optional, unlike WorkflowId, which is always sent.
    /// </summary>
    public Guid? ExportWorkflowId { get; set; }
    public List<string> EXTSYS_Groups { get; set; }
    public Guid EXTSYS_IdPTenantId { get; set; }
    public string EXTSYS_Username { get; set; }
    public Guid? EXTSYS_VirtualTenantId { get; set; }
}
