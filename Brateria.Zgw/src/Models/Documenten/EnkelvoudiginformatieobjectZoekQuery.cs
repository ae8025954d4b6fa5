namespace Brateria.Zgw.Models.Documenten;

/// <summary>
/// Only holds paging for the search endpoint; search criteria are sent elsewhere.
/// </summary>
public sealed class EnkelvoudiginformatieobjectZoekQuery
{
	/// <summary>Het paginanummer van het gewenste resultaat.</summary>
	[ZgwQuery("page", false)]
	public long? Page { get; set; }
}
