/*
 * Wraps the metadata update for one processed document.
 */
using Brateria.Dossiers.Contracts.V1.Document.Dto;

namespace Brateria.Dossiers.Contracts.V1.Document.Command;

public class UpdateDocumentMetadataCommand
{
    public UpdateDocumentMetadataRequestDto DocumentMetadata { get; set; }
}
