namespace Brateria.Zgw.Models.Documenten;

/// <summary>
/// Only an expand option; the record itself is chosen by the request path.
/// </summary>
public sealed class GebruiksrechtenRetrieveQuery
{
	/// <summary>Geef details weer over relaties die erin resideren door het schrijven van [haakjes-notatie] (https://ether.utrechtproeftuin.nl/om-te-lezen/haakjes-notatie/) van relaties in `expand` query-parameter,
	/// bv. `?expand=zaak(status)` zal alle statussen of `zaak(status.statustype,status.statustoelichting)` ook de nadere details van statustype en statustoelichting ontvangen.</summary>
	[ZgwQuery("expand", false)]
	public string? Expand { get; set; }
}
