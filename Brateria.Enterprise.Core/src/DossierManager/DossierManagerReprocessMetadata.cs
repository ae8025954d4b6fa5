using System;
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.Core.DossierManager;

/// <summary>
/// JSON shape of a reprocess request. The wire names are fixed by JsonPropertyName, so renaming a
/// C# property does not change the format. Ids absent from the JSON stay null, and the bools
/// default to false. The mapper turns a null DossierId or VirtualTenantId into an empty string
/// through Nullable ToString. DocumentTags is one pipe-separated string, not an array.
/// </summary>
public class DossierManagerReprocessMetadata
{
    /// <summary>
    /// Gets or sets the project identifier.
    /// </summary>
    /// <value>
    /// The project identifier.
    /// </value>
    [JsonPropertyName("projectId")]
    public int? ProjectId { get; set; }

    /// <summary>
    /// Gets or sets the account identifier.
    /// </summary>
    /// <value>
    /// The account identifier.
    /// </value>
    [JsonPropertyName("accountId")]
    public int? AccountId { get; set; }

    /// <summary>
    /// Gets or sets the workflow identifier.
    /// </summary>
    /// <value>
    /// The workflow identifier.
    /// </value>
    [JsonPropertyName("workflowId")]
    public int? WorkflowId { get; set; }

    /// <summary>
    /// Gets or sets the name of the meta data folder.
    /// </summary>
    /// <value>
    /// The name of the meta data folder.
    /// </value>
    [JsonPropertyName("metaDataPath")]
    public string MetaDataPath { get; set; }

    /// <summary>
    /// Gets or sets the name of the user file.
    /// </summary>
    /// <value>
    /// The name of the user file.
    /// </value>
    [JsonPropertyName("userFileName")]
    public string UserFileName { get; set; }

    /// <summary>
    /// Gets or sets the pdf file path.
    /// </summary>
    /// <value>
    /// The pdf file path.
    /// </value>
    [JsonPropertyName("pdfFilePath")]
    public string PdfFilePath { get; set; }

    /// <summary>
    /// Gets or sets the dossier id.
    /// </summary>
    /// <value>
    /// The dossier id.
    /// </value>
    [JsonPropertyName("dossierId")]
    public int? DossierId { get; set; }

    /// <summary>
    /// Gets or sets the dossier name.
    /// </summary>
    /// <value>
    /// The dossier name.
    /// </value>
    [JsonPropertyName("dossierName")]
    public string DossierName { get; set; }

    /// <summary>
    /// Gets or sets the dossier document id.
    /// </summary>
    /// <value>
    /// The dossier document id.
    /// </value>
    [JsonPropertyName("dossierDocumentId")]
    public Guid? DossierDocumentId { get; set; }

    /// <summary>
    /// This is the numeric counterpart of dossierDocumentId. The mapper copies both onto the
    /// attachment independently, so either may be null without affecting the other.
    /// </summary>
    [JsonPropertyName("dossierDocumentIdInt")]
    public int? DossierDocumentIdInt { get; set; }

    /// <summary>
    /// Gets or sets the dossier document parent id.
    /// </summary>
    /// <value>
    /// The dossier document parent id.
    /// </value>
    [JsonPropertyName("dossierDocumentParentId")]
    public Guid? DossierDocumentParentId { get; set; }

    /// <summary>
    /// Gets or sets the virtual tenant id.
    /// </summary>
    /// <value>
    /// The tenant id.
    /// </value>
    [JsonPropertyName("virtualTenantId")]
    public Guid? VirtualTenantId { get; set; }

    /// <summary>
    /// Gets or sets the tag description.
    /// </summary>
    /// <value>
    /// The tag description.
    /// </value>
    [JsonPropertyName("tagDescription")]
    public string TagDescription { get; set; }

    /// <summary>
    /// Gets or sets the document tags.
    /// </summary>
    /// <value>
    /// The document tags.
    /// </value>
    [JsonPropertyName("documentTags")]
    public string DocumentTags { get; set; }

    /// <summary>
    /// Gets or sets the transaction identifier.
    /// </summary>
    /// <value>
    /// The transaction identifier.
    /// </value>
    [JsonPropertyName("transactionId")]
    public Guid? TransactionId { get; set; }

    /// <summary>
    /// Gets or sets the old state.
    /// </summary>
    /// <value>
    /// The old state.
    /// </value>
    [JsonPropertyName("oldState")]
    public int? OldState { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this <see cref="DossierManagerReprocessMetadata" /> is excluded.
    /// </summary>
    /// <value>
    ///   <c>true</c> if excluded; otherwise, <c>false</c>.
    /// </value>
    [JsonPropertyName("isExcluded")]
    public bool IsExcluded { get; set; } = false;

    /// <summary>
    /// Gets or sets a value indicating whether this <see cref="DossierManagerReprocessMetadata" /> is parent.
    /// </summary>
    /// <value>
    ///   <c>true</c> if parent; otherwise, <c>false</c>.
    /// </value>
    [JsonPropertyName("isParent")]
    public bool IsParent { get; set; } = false;

    /// <summary>
    /// Gets or sets a value indicating whether validation should be skipped when the document is valid.
    /// </summary>
    /// <value>
    ///   <c>true</c> if validation should be skipped; otherwise, <c>false</c>.
    /// </value>
    [JsonPropertyName("skipValidationWhenValid")]
    public bool SkipValidationWhenValid { get; set; } = false;
}
