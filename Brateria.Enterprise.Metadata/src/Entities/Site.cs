namespace Brateria.Enterprise.Metadata.Entities;

/// <summary>
/// Keyed by SiteId. A Site cannot be deleted while DocumentLinks still reference it.
/// </summary>
public class Site
{
    /// <summary>
    /// The site’s unique key (1,2,3,4, etc.)
    /// </summary>
    public int SiteId { get; set; }

    /// <summary>
    /// A friendly name for the site
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Base URL of the site’s API to use with this URL.
    /// </summary>
    public string ApiBaseUrl { get; set; }

    /// <summary>
    /// Collection of DocumentLink records that belong to this site.
    /// EF Core uses this to create the “HasMany” side.
    /// </summary>
    public ICollection<DocumentLink> DocumentLinks { get; set; } = new List<DocumentLink>();
}
