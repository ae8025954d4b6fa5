namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Query parameters for <c>Retrieve ZAAKTYPE</c> (<c>GET /zaaktypen/{uuid}</c>).
/// </summary>
public sealed class ZaaktypeRetrieveQuery
{
    /// <summary>
    /// Optional validity date for this single retrieve; null omits it from the query string.
    /// </summary>
    [ZgwQuery("datumGeldigheid", isArray: false)]
    public string? DatumGeldigheid { get; set; }
}
