/*
 * Optional filters for listing information object types. ZgwQuery maps each nullable property to a
 * camelCase query key such as "datumGeldigheid".
 */
namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Query parameters for <c>List INFORMATIEOBJECTTYPEs</c> (<c>GET /informatieobjecttypen</c>).
/// </summary>
public sealed class InformatieobjecttypeListQuery
{
    [ZgwQuery("catalogus", isArray: false)]
    public string? Catalogus { get; set; }

    [ZgwQuery("status", isArray: false)]
    public string? Status { get; set; }

    [ZgwQuery("datumGeldigheid", isArray: false)]
    public string? DatumGeldigheid { get; set; }

    [ZgwQuery("omschrijving", isArray: false)]
    public string? Omschrijving { get; set; }

    /// <summary>
    /// Page number, a nullable long. Every other filter here is a string.
    /// </summary>
    [ZgwQuery("page", isArray: false)]
    public long? Page { get; set; }
}
