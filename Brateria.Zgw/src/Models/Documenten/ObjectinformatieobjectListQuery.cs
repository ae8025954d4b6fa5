namespace Brateria.Zgw.Models.Documenten;

/// <summary>
/// Filters for the links between objects and documents; setting both narrows the result to one
/// pair.
/// </summary>
public sealed class ObjectinformatieobjectListQuery
{
	/// <summary>URL-referentie naar het OBJECT dat wordt gerelateerd.</summary>
	[ZgwQuery("object", false)]
	public string? Object { get; set; }

	/// <summary>URL-referentie naar het INFORMATIEOBJECT dat gerelateerd wordt.</summary>
	[ZgwQuery("informatieobject", false)]
	public string? Informatieobject { get; set; }

	/// <summary>
	/// Geef details weer over relaties die erin resideren door het schrijven van [haakjes-notatie] (https://ether.utrechtproeftuin.nl/om-te-lezen/haakjes-notatie/) van relaties in `expand` query-parameter,
	/// bv. `?expand=zaak(status)` zal alle statussen of `zaak(status.statustype,status.statustoelichting)` ook de nadere details van statustype en statustoelichting ontvangen.
	/// </summary>
	[ZgwQuery("expand", false)]
	public string? Expand { get; set; }
}
