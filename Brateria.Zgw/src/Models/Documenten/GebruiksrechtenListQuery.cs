namespace Brateria.Zgw.Models.Documenten;

/// <summary>
/// Filters for usage rights. The double-underscore suffixes lt, lte, gt and gte mean less than, at
/// most, greater than and at least.
/// </summary>
public sealed class GebruiksrechtenListQuery
{
	/// <summary>URL-referentie naar het INFORMATIEOBJECT waaroor gebruiksrechten vastgelegd zijn.</summary>
	[ZgwQuery("informatieobject", false)]
	public string? Informatieobject { get; set; }

	/// <summary>Geeft aan dat de waarde kleiner moet zijn dan de opgegeven waarde.</summary>
	[ZgwQuery("startdatum__lt", false)]
	public string? StartdatumLt { get; set; }

	/// <summary>Geeft aan dat de waarde kleiner of gelijk moet zijn aan de opgegeven waarde.</summary>
	[ZgwQuery("startdatum__lte", false)]
	public string? StartdatumLte { get; set; }

	/// <summary>Geeft aan dat de waarde groter moet zijn dan de opgegeven waarde.</summary>
	[ZgwQuery("startdatum__gt", false)]
	public string? StartdatumGt { get; set; }

	/// <summary>Geeft aan dat de waarde groter of gelijk moet zijn aan de opgegeven waarde.</summary>
	[ZgwQuery("startdatum__gte", false)]
	public string? StartdatumGte { get; set; }

	/// <summary>Geeft aan dat de waarde kleiner moet zijn dan de opgegeven waarde.</summary>
	[ZgwQuery("einddatum__lt", false)]
	public string? EinddatumLt { get; set; }

	/// <summary>Geeft aan dat de waarde kleiner of gelijk moet zijn aan de opgegeven waarde.</summary>
	[ZgwQuery("einddatum__lte", false)]
	public string? EinddatumLte { get; set; }

	/// <summary>Geeft aan dat de waarde groter moet zijn dan de opgegeven waarde.</summary>
	[ZgwQuery("einddatum__gt", false)]
	public string? EinddatumGt { get; set; }

	/// <summary>Geeft aan dat de waarde groter of gelijk moet zijn aan de opgegeven waarde.</summary>
	[ZgwQuery("einddatum__gte", false)]
	public string? EinddatumGte { get; set; }

	/// <summary>
	/// Geef details weer over relaties die erin resideren door het schrijven van [haakjes-notatie] (https://ether.utrechtproeftuin.nl/om-te-lezen/haakjes-notatie/) van relaties in `expand` query-parameter,
	/// bv. `?expand=zaak(status)` zal alle statussen of `zaak(status.statustype,status.statustoelichting)` ook de nadere details van statustype en statustoelichting ontvangen.
	/// </summary>
	[ZgwQuery("expand", false)]
	public string? Expand { get; set; }
}
