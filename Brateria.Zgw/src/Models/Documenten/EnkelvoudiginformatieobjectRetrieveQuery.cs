namespace Brateria.Zgw.Models.Documenten;

/// <summary>
/// Options for fetching one document, including a given version or a point in time.
/// </summary>
public sealed class EnkelvoudiginformatieobjectRetrieveQuery
{
	/// <summary>Versienummer van het INFORMATIEOBJECT. Als deze queryparameter niet wordt meegegeven zal standaard de meest recente versie worden gegeven.</summary>
	[ZgwQuery("versie", false)]
	public long? Versie { get; set; }

	/// <summary>Dit is een peildatum (en tijd), bedoeld voor het opvragen van documenten die op dat moment waar waren, zoals die in het systeem van de gebruiker te vinden warenNote: Dit is een write-only veld. Bij GET operaties zal dit veld altijd null zijn omdat er altijd zowel een versie op als ook de meest recente versie van kan worden opgevraagd.</summary>
	[ZgwQuery("registratieOp", false)]
	public string? RegistratieOp { get; set; }

	/// <summary>Geef details weer over relaties die erin resideren door het schrijven van [haakjes-notatie] (https://ether.utrechtproeftuin.nl/om-te-lezen/haakjes-notatie/) van relaties in `expand` query-parameter,
	/// bv. `?expand=zaak(status)` zal alle statussen of `zaak(status.statustype,status.statustoelichting)` ook de nadere details van statustype en statustoelichting ontvangen.</summary>
	[ZgwQuery("expand", false)]
	public string? Expand { get; set; }
}
