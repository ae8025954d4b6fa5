namespace Brateria.Zgw.Models.Documenten;

/// <summary>
/// Filters for dispatch records. Unlike some other list queries here it has paging.
/// </summary>
public sealed class VerzendingListQuery
{
	/// <summary>De aard van de relatie van het INFORMATIEOBJECT met de ZAAK waarbinnen het INFORMATIEOBJECT is ontvangen of verzonden.</summary>
	[ZgwQuery("aardRelatie", false)]
	public string? AardRelatie { get; set; }

	/// <summary>URL-referentie naar het INFORMATIEOBJECT waarover een verzending geregistreerd wordt.</summary>
	[ZgwQuery("informatieobject", false)]
	public string? Informatieobject { get; set; }

	/// <summary>URL-referentie naar het OBJECT in de Verzoeken-API</summary>
	[ZgwQuery("betrokkene", false)]
	public string? Betrokkene { get; set; }

	/// <summary>
	/// Geef details weer over relaties die erin resideren door het schrijven van [haakjes-notatie] (https://ether.utrechtproeftuin.nl/om-te-lezen/haakjes-notatie/) van relaties in `expand` query-parameter,
	/// bv. `?expand=zaak(status)` zal alle statussen of `zaak(status.statustype,status.statustoelichting)` ook de nadere details van statustype en statustoelichting ontvangen.
	/// </summary>
	[ZgwQuery("expand", false)]
	public string? Expand { get; set; }

	/// <summary>Het paginanummer van het gewenste resultaat.</summary>
	[ZgwQuery("page", false)]
	public long? Page { get; set; }
}
