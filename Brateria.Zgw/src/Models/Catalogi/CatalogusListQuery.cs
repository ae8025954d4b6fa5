/*
 * Optional filters for listing catalogues. Through its ZgwQuery attribute, each nullable property
 * names the query-parameter key it maps to.
 */
namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Query parameters for <c>List CATALOGUSs</c> (<c>GET /catalogussen</c>).
/// </summary>
public sealed class CatalogusListQuery
{
    [ZgwQuery("domein", isArray: false)]
    public string? Domein { get; set; }

    /// <summary>
    /// The key is "domein__in", not the property name DomeinIn.
    /// </summary>
    [ZgwQuery("domein__in", isArray: false)]
    public string? DomeinIn { get; set; }

    [ZgwQuery("rsin", isArray: false)]
    public string? Rsin { get; set; }

    [ZgwQuery("rsin__in", isArray: false)]
    public string? RsinIn { get; set; }

    [ZgwQuery("page", isArray: false)]
    public long? Page { get; set; }
}
