/*
 * Response carrying the created child document's id, which is nullable.
 */
using System;

namespace Brateria.DossierManager.Contracts.V1.Document.Dto;

public class CreateChildDocumentResponseDto
{
    public Guid? Id { get; set; }
}
