using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.Activities.Soev.Dto
{
    /// <summary>
    /// DTO for creating a new document collection within a connector
    /// </summary>
    public record CollectionCreate
    {
        /// <summary>
        /// Gets or sets the unique source ID for this collection within the connector
        /// </summary>
        [JsonPropertyName("source_id")]
        public string SourceId { get; set; } = null!;

        /// <summary>
        /// Gets or sets the name of the collection
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; } = null!;

        /// <summary>
        /// Gets or sets the data type of the collection (e.g., "parsed_text")
        /// </summary>
        [JsonPropertyName("data_type")]
        public string DataType { get; set; } = null!;

        /// <summary>
        /// Gets or sets the access control setting (e.g., "public_read")
        /// </summary>
        [JsonPropertyName("access_control")]
        public string AccessControl { get; set; } = null!;

        /// <summary>
        /// Gets or sets the optional description of the collection
        /// </summary>
        [JsonPropertyName("description")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Description { get; set; }

        /// <summary>
        /// Gets or sets the optional language code (e.g., "nl", "en")
        /// </summary>
        [JsonPropertyName("language")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Language { get; set; }

        /// <summary>
        /// Gets or sets the optional list of tags for categorization
        /// </summary>
        [JsonPropertyName("tags")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? Tags { get; set; }

        /// <summary>
        /// Gets or sets the optional additional metadata as key-value pairs
        /// </summary>
        [JsonPropertyName("metadata")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, string>? Metadata { get; set; }
    }
}
