/*
 * Optional filters for listing properties of a case type. Every member starts as null and is
 * tagged with its query-parameter key.
 */
namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Query parameters for <c>List EIGENSCHAPs</c> (<c>GET /eigenschappen</c>).
/// </summary>
public sealed class EigenschapListQuery
{
    [ZgwQuery("zaaktype", isArray: false)]
    public string? Zaaktype { get; set; }

    [ZgwQuery("zaaktypeIdentificatie", isArray: false)]
    public string? ZaaktypeIdentificatie { get; set; }

    [ZgwQuery("status", isArray: false)]
    public string? Status { get; set; }

    [ZgwQuery("datumGeldigheid", isArray: false)]
    public string? DatumGeldigheid { get; set; }

    /// <summary>
    /// Page is a nullable long, unlike the string filters above.
    /// </summary>
    [ZgwQuery("page", isArray: false)]
    public long? Page { get; set; }
}
