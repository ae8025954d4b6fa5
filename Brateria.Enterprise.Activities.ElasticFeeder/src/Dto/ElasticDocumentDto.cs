/*
 * Carries one exported document to Elasticsearch: its id, source document id, flattened text and
 * dossier number, each marked required.
 */
using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Activities.ElasticFeeder.Dto
{
    internal class ElasticDocumentDto
    {
        [Required] public Guid? Id { get; set; }

        [Required] public Guid? DocumentId { get; set; }

        [Required] public string Content { get; set; }

        [Required] public int? DossierId { get; set; }
    }
}
