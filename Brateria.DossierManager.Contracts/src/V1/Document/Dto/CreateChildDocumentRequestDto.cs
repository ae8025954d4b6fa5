/*
 * Request for creating a child document under an existing document in a dossier, within an upload
 * transaction.
 */
using System;
using Brateria.DossierManager.Contracts.V1.Document.Enums;

namespace Brateria.DossierManager.Contracts.V1.Document.Dto;

/// <summary>
/// A child document uploaded below ParentId within an upload transaction.
/// </summary>
public class CreateChildDocumentRequestDto
{
    public Guid ParentId { get; set; }
    public Guid VirtualTenantId { get; set; }
    public int DossierId { get; set; }
    /// <summary>
    /// Unpacked, Packed or Extracted.
    /// </summary>
    public Source Source { get; set; }
    public DateTime? CreationDate { get; set; }
    public DateTime? DateLastModified { get; set; }
    public string OriginalFileCreatedBy { get; set; }
    public Guid? SubsetId { get; set; }
    /// <summary>
    /// The upload transaction this child belongs to, closed through FinalizeTransactionRequestDto.
    /// </summary>
    public Guid TransactionId { get; set; }
    public bool IsUnpacked { get; set; }
    public string SystemNote { get; set; }
    public string MetadataFields { get; set; }
    /// <summary>
    /// Headers of the source message when the document came from mail.
    /// </summary>
    public EmailHeaderDto EmailHeaders { get; set; }
}
