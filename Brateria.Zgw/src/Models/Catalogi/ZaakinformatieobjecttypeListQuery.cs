/*
 * Optional filters for listing links between case types and information object types, each
 * nullable property tagged with its query key.
 */
namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Query parameters for <c>List ZAAKINFORMATIEOBJECTTYPEs</c> (<c>GET /zaakinformatieobjecttypen</c>).
/// </summary>
public sealed class ZaakinformatieobjecttypeListQuery
{
    [ZgwQuery("zaaktype", isArray: false)]
    public string? Zaaktype { get; set; }

    [ZgwQuery("informatieobjecttype", isArray: false)]
    public string? Informatieobjecttype { get; set; }

    /// <summary>
    /// Unlike most of the other Catalogi list queries here, this one offers no datumGeldigheid
    /// filter.
    /// </summary>
    [ZgwQuery("richting", isArray: false)]
    public string? Richting { get; set; }

    [ZgwQuery("status", isArray: false)]
    public string? Status { get; set; }

    [ZgwQuery("page", isArray: false)]
    public long? Page { get; set; }
}
