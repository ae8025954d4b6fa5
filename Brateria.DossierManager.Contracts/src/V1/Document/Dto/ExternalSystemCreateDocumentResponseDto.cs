/*
 * Response carrying the created document's id, which is nullable.
 */
using System;

namespace Brateria.DossierManager.Contracts.V1.Document.Dto;

public class ExternalSystemCreateDocumentResponseDto
{
    public Guid? DocumentId { get; set; }
}
