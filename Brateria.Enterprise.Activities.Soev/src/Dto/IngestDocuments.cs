using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.Activities.Soev.Dto
{
    /// <summary>
    /// DTO for sending collection and document data to the SOEV AI Document Crawler
    /// </summary>
    public record IngestDocuments
    {
        /// <summary>
        /// Gets or sets the collection metadata
        /// </summary>
        [JsonPropertyName("collection")]
        public CollectionCreate Collection { get; set; }

        /// <summary>
        /// Gets or sets the list of documents to include in this collection
        /// </summary>
        [JsonPropertyName("documents")]
        public List<DocumentPushRequestDto> Documents { get; set; }
    }
}
