/*
 * Metadata update for a processed document. It carries the document's state, page range,
 * visibility, file details and page comments.
 */
using System;
using Brateria.Dossiers.Contracts.V1.Document.Enums;

namespace Brateria.Dossiers.Contracts.V1.Document.Dto;

/// <summary>
/// Metadata of a processed document. List values (RefusalGrounds, DocumentTags) are joined with "|".
/// </summary>
public class UpdateDocumentMetadataRequestDto
{
    /// <summary>
    /// The only nullable id here. DossierId and ExternalTenantId are plain values.
    /// </summary>
    public Guid? DocumentId { get; set; }
    public int DossierId { get; set; }
    public Guid ExternalTenantId { get; set; }
    public DocumentState DocumentState { get; set; }
    public string RefusalGrounds { get; set; }
    public string DocumentTags { get; set; }
    /// <summary>
    /// PageCountStart and PageCountEnd are both optional.
    /// </summary>
    public int? PageCountStart { get; set; }
    public int? PageCountEnd { get; set; }
    public bool IsPublic { get; set; }
    public string Comment { get; set; }
    public string FileName { get; set; }
    public DateTime? CreationDate { get; set; }
    public DateTime? DateLastModified { get; set; }
    public string OriginalFileCreatedBy { get; set; }
    /// <summary>
    /// Create or Download, naming the caller's action behind this update.
    /// </summary>
    public ActionType CalleeAction { get; set; }
    /// <summary>
    /// Each comment carries its own 1-based page number.
    /// </summary>
    public PageCommentDto[] PageComments { get; set; }
}
