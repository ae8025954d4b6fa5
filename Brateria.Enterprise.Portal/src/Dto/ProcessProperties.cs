/*
 * Request payload carrying dossier, workflow and document identifiers plus reprocessing flags,
 * bound from JSON by the camelCase name in each attribute.
 */
using Brateria.Dossiers.Contracts.V1.Document.Enums;
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.Portal.Dto
{
    public class ProcessProperties
    {
        [JsonPropertyName("projectId")]
        public int? ProjectId { get; set; }

        [JsonPropertyName("accountId")]
        public int? AccountId { get; set; }

        [JsonPropertyName("workflowId")]
        public int? WorkflowId { get; set; }

        [JsonPropertyName("metaDataPath")]
        public string? MetaDataPath { get; set; }

        [JsonPropertyName("userFileName")]
        public string? UserFileName { get; set; }

        [JsonPropertyName("pdfFilePath")]
        public string? PdfFilePath { get; set; }

        [JsonPropertyName("dossierId")]
        public int? DossierId { get; set; }

        [JsonPropertyName("dossierName")]
        public string? DossierName { get; set; }

        /// <summary>
        /// Both a Guid and an integer document id are carried, and DocProcessUpdater copies both
        /// without checking that they agree.
        /// </summary>
        [JsonPropertyName("dossierDocumentId")]
        public Guid? DossierDocumentId { get; set; }

        [JsonPropertyName("dossierDocumentIdInt")]
        public int? DossierDocumentIdInt { get; set; }

        [JsonPropertyName("dossierDocumentParentId")]
        public Guid? DossierDocumentParentId { get; set; }

        [JsonPropertyName("virtualTenantId")]
        public Guid? VirtualTenantId { get; set; }

        /// <summary>
        /// Tag data is kept as plain strings, and DocumentTags is passed on as one string, not a
        /// list.
        /// </summary>
        [JsonPropertyName("tagDescription")]
        public string? TagDescription { get; set; }

        [JsonPropertyName("documentTags")]
        public string? DocumentTags { get; set; }

        [JsonPropertyName("transactionId")]
        public Guid? TransactionId { get; set; }

        /// <summary>
        /// Nullable so an omitted oldState stays distinct from the enum's zero value;
        /// DocProcessUpdater converts it to a nullable integer.
        /// </summary>
        [JsonPropertyName("oldState")]
        public DocumentState? OldState { get; set; }

        /// <summary>
        /// The three flags are non-nullable, so a payload that omits them binds to false.
        /// </summary>
        [JsonPropertyName("isExcluded")]
        public bool IsExcluded { get; set; }

        [JsonPropertyName("isParent")]
        public bool IsParent { get; set; }

        [JsonPropertyName("skipValidationWhenValid")]
        public bool SkipValidationWhenValid { get; set; }
    }
}
