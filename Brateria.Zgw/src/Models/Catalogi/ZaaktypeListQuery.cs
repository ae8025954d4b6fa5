/*
 * Optional filters for listing case types. Each nullable property starts as null and is tagged
 * with its query key.
 */
namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Query parameters for <c>List ZAAKTYPEs</c> (<c>GET /zaaktypen</c>).
/// </summary>
public sealed class ZaaktypeListQuery
{
    [ZgwQuery("catalogus", isArray: false)]
    public string? Catalogus { get; set; }

    [ZgwQuery("identificatie", isArray: false)]
    public string? Identificatie { get; set; }

    /// <summary>
    /// Trefwoorden holds several keywords as a list. It is the only list-typed filter in these
    /// query classes.
    /// </summary>
    [ZgwQuery("trefwoorden", isArray: false)]
    public List<string>? Trefwoorden { get; set; }

    [ZgwQuery("status", isArray: false)]
    public string? Status { get; set; }

    [ZgwQuery("datumGeldigheid", isArray: false)]
    public string? DatumGeldigheid { get; set; }

    [ZgwQuery("page", isArray: false)]
    public long? Page { get; set; }
}
