using System;

namespace Brateria.Dossiers.Contracts.V1.Document.Dto;

/// <summary>
/// Closes the upload transaction of a root document and its children.
/// </summary>
public class FinalizeTransactionRequestDto
{
    public Guid DocumentId { get; set; }
    public Guid TransactionId { get; set; }
}
