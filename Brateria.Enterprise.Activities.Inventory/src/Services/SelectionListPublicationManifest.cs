using System.Collections.Generic;

namespace Brateria.Enterprise.Activities.Inventory.Services;

/// <summary>
/// What one selection-list publication holds, stored as JSON in the validation input's
/// PublicationManifestJson: the format names, the publication options it was made with, the media
/// with their 1-based page mappings and the retained image pages. ReadManifest checks it against
/// the published artifacts.
/// </summary>
public sealed class SelectionListPublicationManifest
{
    public int Version { get; set; }
    public string DocumentFormat { get; set; }
    public string ImageStorage { get; set; }
    public string RenderProfile { get; set; }
    public bool IncludeOcr { get; set; }
    public bool KeepPdf { get; set; }
    public string PageRange { get; set; }
    public int TotalPages { get; set; }
    public List<int> ImagePages { get; set; } = [];
    public List<SelectionListPublicationMedium> Media { get; set; } = [];
}
