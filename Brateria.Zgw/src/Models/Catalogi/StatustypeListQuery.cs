/*
 * Optional filters for listing status types. Each nullable property is tagged with the camelCase
 * query key it maps to.
 */
namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Query parameters for <c>List STATUSTYPEs</c> (<c>GET /statustypen</c>).
/// </summary>
public sealed class StatustypeListQuery
{
    [ZgwQuery("zaaktype", isArray: false)]
    public string? Zaaktype { get; set; }

    [ZgwQuery("zaaktypeIdentificatie", isArray: false)]
    public string? ZaaktypeIdentificatie { get; set; }

    /// <summary>
    /// Status is a plain string, and this class does not check its value.
    /// </summary>
    [ZgwQuery("status", isArray: false)]
    public string? Status { get; set; }

    [ZgwQuery("datumGeldigheid", isArray: false)]
    public string? DatumGeldigheid { get; set; }

    [ZgwQuery("page", isArray: false)]
    public long? Page { get; set; }
}
