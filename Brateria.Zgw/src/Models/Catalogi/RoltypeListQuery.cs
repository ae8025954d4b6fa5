/*
 * Optional filters for listing role types. Each nullable property starts as null and names its
 * query key through ZgwQuery.
 */
namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Query parameters for <c>List ROLTYPEs</c> (<c>GET /roltypen</c>).
/// </summary>
public sealed class RoltypeListQuery
{
    [ZgwQuery("zaaktype", isArray: false)]
    public string? Zaaktype { get; set; }

    [ZgwQuery("zaaktypeIdentificatie", isArray: false)]
    public string? ZaaktypeIdentificatie { get; set; }

    /// <summary>
    /// The key "omschrijvingGeneriek" matches the property name except for the case of the first
    /// letter, as with the other filters here.
    /// </summary>
    [ZgwQuery("omschrijvingGeneriek", isArray: false)]
    public string? OmschrijvingGeneriek { get; set; }

    [ZgwQuery("status", isArray: false)]
    public string? Status { get; set; }

    [ZgwQuery("datumGeldigheid", isArray: false)]
    public string? DatumGeldigheid { get; set; }

    [ZgwQuery("page", isArray: false)]
    public long? Page { get; set; }
}
