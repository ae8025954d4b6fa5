/*
 * Wraps the request that closes a document's upload transaction.
 */
using Brateria.Dossiers.Contracts.V1.Document.Dto;

namespace Brateria.Dossiers.Contracts.V1.Document.Command;

public class FinalizeTransactionCommand
{
    public FinalizeTransactionRequestDto Transaction { get; set; }
}
