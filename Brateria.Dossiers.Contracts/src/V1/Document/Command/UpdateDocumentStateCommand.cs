/*
 * Wraps the request that sets a document's new state.
 */
using Brateria.Dossiers.Contracts.V1.Document.Dto;

namespace Brateria.Dossiers.Contracts.V1.Document.Command;

public class UpdateDocumentStateCommand
{
    public UpdateDocumentStateRequestDto Document { get; set; }
}
