/*
 * Optional filters for listing result types, each nullable property tagged with its query key. Two
 * filters come in both snake_case and camelCase spellings.
 */
namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Query parameters for <c>List RESULTAATTYPEs</c> (<c>GET /resultaattypen</c>).
/// </summary>
public sealed class ResultaattypeListQuery
{
    [ZgwQuery("zaaktype", isArray: false)]
    public string? Zaaktype { get; set; }

    /// <summary>
    /// This is a separate property from ZaaktypeIdentificatie below, so either or both keys may be
    /// set.
    /// </summary>
    [ZgwQuery("zaaktype_identificatie", isArray: false)]
    public string? ZaaktypeIdentificatieLegacy { get; set; }

    [ZgwQuery("zaaktypeIdentificatie", isArray: false)]
    public string? ZaaktypeIdentificatie { get; set; }

    [ZgwQuery("status", isArray: false)]
    public string? Status { get; set; }

    [ZgwQuery("datum_geldigheid", isArray: false)]
    public string? DatumGeldigheidLegacy { get; set; }

    [ZgwQuery("datumGeldigheid", isArray: false)]
    public string? DatumGeldigheid { get; set; }

    [ZgwQuery("page", isArray: false)]
    public long? Page { get; set; }
}
