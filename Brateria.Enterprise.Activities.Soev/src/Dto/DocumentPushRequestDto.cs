using System;
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.Activities.Soev.Dto
{
    /// <summary>
    /// DTO for one document pushed to the SOEV AI Document Crawler
    /// </summary>
    public record DocumentPushRequestDto
    {
        /// <summary>
        /// Gets or sets the unique source ID of the document within the collection
        /// </summary>
        [JsonPropertyName("source_id")]
        public string SourceId { get; set; } = null!;

        /// <summary>
        /// Gets or sets the optional author of the document
        /// </summary>
        [JsonPropertyName("author")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Author { get; set; }

        /// <summary>
        /// Gets or sets the file name of the document
        /// </summary>
        [JsonPropertyName("filename")]
        public string Filename { get; set; } = null!;

        /// <summary>
        /// Gets or sets the content type of the text (e.g., "text/plain")
        /// </summary>
        [JsonPropertyName("content_type")]
        public string ContentType { get; set; } = null!;

        /// <summary>
        /// Gets or sets the title of the document
        /// </summary>
        [JsonPropertyName("title")]
        public string Title { get; set; } = null!;

        /// <summary>
        /// Gets or sets the optional language code (e.g., "nl", "en")
        /// </summary>
        [JsonPropertyName("language")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Language { get; set; }

        /// <summary>
        /// Gets or sets the optional creation date of the document
        /// </summary>
        [JsonPropertyName("created_at")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTime? CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets the optional last modification date of the document
        /// </summary>
        [JsonPropertyName("modified_at")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTime? ModifiedAt { get; set; }

        /// <summary>
        /// Gets or sets the text content of the document
        /// </summary>
        [JsonPropertyName("text")]
        public string Text { get; set; } = null!;
    }
}
