/*
 * Optional filters for listing case object types. ZgwQuery maps each nullable property to a query
 * key, and every date filter is a plain string.
 */
namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Query parameters for <c>List ZAAKOBJECTTYPEs</c> (<c>GET /zaakobjecttypen</c>).
/// </summary>
public sealed class ZaakobjecttypeListQuery
{
    [ZgwQuery("anderObjecttype", isArray: false)]
    public string? AnderObjecttype { get; set; }

    [ZgwQuery("catalogus", isArray: false)]
    public string? Catalogus { get; set; }

    /// <summary>
    /// The begin and end validity dates use separate keys from the single-date "datumGeldigheid"
    /// filter below, and all three may be set together.
    /// </summary>
    [ZgwQuery("datumBeginGeldigheid", isArray: false)]
    public string? DatumBeginGeldigheid { get; set; }

    [ZgwQuery("datumEindeGeldigheid", isArray: false)]
    public string? DatumEindeGeldigheid { get; set; }

    [ZgwQuery("datumGeldigheid", isArray: false)]
    public string? DatumGeldigheid { get; set; }

    [ZgwQuery("objecttype", isArray: false)]
    public string? Objecttype { get; set; }

    [ZgwQuery("relatieOmschrijving", isArray: false)]
    public string? RelatieOmschrijving { get; set; }

    [ZgwQuery("zaaktype", isArray: false)]
    public string? Zaaktype { get; set; }

    [ZgwQuery("zaaktypeIdentificatie", isArray: false)]
    public string? ZaaktypeIdentificatie { get; set; }

    [ZgwQuery("page", isArray: false)]
    public long? Page { get; set; }
}
