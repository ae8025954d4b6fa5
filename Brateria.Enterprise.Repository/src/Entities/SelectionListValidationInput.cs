/*
 * Identified by DocumentId and Revision, which artifacts and results repeat to point back at it.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Repository.Entities;

/// <summary>
/// One prepared revision of a document for selection-list validation.
/// </summary>
public class SelectionListValidationInput
{
    public long DocumentId { get; set; }
    public long Revision { get; set; }
    /// <summary>
    /// SourceRevision is a string that is kept apart from the numeric Revision.
    /// </summary>
    public string SourceRevision { get; set; } = string.Empty;
    public Guid ConfigurationSnapshotId { get; set; }
    public string CandidatesJson { get; set; } = string.Empty;
    public string PublicationFingerprint { get; set; } = string.Empty;
    /// <summary>
    /// The manifest JSON may be null, while the fingerprint is non-nullable.
    /// </summary>
    public string? PublicationManifestJson { get; set; }
    public DateTime CreatedAt { get; set; }

    // Navigation properties
    public Document Document { get; set; } = null!;
    public SelectionListConfigurationSnapshot ConfigurationSnapshot { get; set; } = null!;
    public ICollection<SelectionListValidationArtifact> Artifacts { get; set; } = [];
}
