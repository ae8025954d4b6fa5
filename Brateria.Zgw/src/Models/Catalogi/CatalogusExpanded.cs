using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Catalogue with contact details, lists of linked type URLs, and optional "_expand" data.
/// </summary>
public sealed class CatalogusExpanded
{
	/// <summary>
	/// Server-assigned; null on objects that were not fetched.
	/// </summary>
	[JsonPropertyName("url")]
	public string? Url { get; set; }

	/// <summary>
	/// Domeinssleutelwaarde van de CATALOGUS.
	/// </summary>
	[JsonPropertyName("domein")]
	public string Domein { get; set; }

	/// <summary>
	/// Het 'Rechtspersonen en Samenwerkingsverbanden Informatienummer', zoals bedoeld in de Wet digitale overheid. Nummer waaronder in het kader van die wet de gegevens worden bijgehouden, bedoeld onder a, b, c, d, e, i, j, l en m van de Handelsregisterwet 2007.
	/// </summary>
	[JsonPropertyName("rsin")]
	public string Rsin { get; set; }

	/// <summary>
	/// De naam van de contactpersoon voor de functioneel beheerder van de CATALOGUS.
	/// </summary>
	[JsonPropertyName("contactpersoonBeheerNaam")]
	public string? ContactpersoonBeheerNaam { get; set; }

	/// <summary>
	/// Het telefoonnummer voor de contactpersoon voor de functioneel beheerder van de CATALOGUS.
	/// </summary>
	[JsonPropertyName("contactpersoonBeheerTelefoonnummer")]
	public string? ContactpersoonBeheerTelefoonnummer { get; set; }

	/// <summary>
	/// Het emailadres van de de contactpersoon voor de functioneel beheerder van de CATALOGUS.
	/// </summary>
	[JsonPropertyName("contactpersoonBeheerEmailadres")]
	public string? ContactpersoonBeheerEmailadres { get; set; }

	/// <summary>
	/// URL lists; the full objects come through Expand.
	/// </summary>
	[JsonPropertyName("zaaktypen")]
	public List<string>? Zaaktypen { get; set; }

	/// <summary>
	/// The URLs and descriptions are separate lists; their positions are not checked against each
	/// other.
	/// </summary>
	[JsonPropertyName("besluittypen")]
	public List<string>? Besluittypen { get; set; }

	/// <summary>
	/// Singular JSON name even though it holds a list; keep it as is.
	/// </summary>
	[JsonPropertyName("besluittypeOmschrijving")]
	public List<string>? BesluittypeOmschrijving { get; set; }

	/// <summary>
	/// Same pattern as the decision types: one URL list and one description list.
	/// </summary>
	[JsonPropertyName("informatieobjecttypen")]
	public List<string>? Informatieobjecttypen { get; set; }

	/// <summary>
	/// Singular JSON name; it must match the server exactly.
	/// </summary>
	[JsonPropertyName("informatieobjecttypeOmschrijving")]
	public List<string>? InformatieobjecttypeOmschrijving { get; set; }

	/// <summary>
	/// De naam van de CATALOGUS.
	/// </summary>
	[JsonPropertyName("naam")]
	public string? Naam { get; set; }

	/// <summary>
	/// De versie van de CATALOGUS, uitgedrukt in twee cijfersegmenten gescheiden door een punt, GEEN leading zero.
	/// </summary>
	[JsonPropertyName("versie")]
	public string? Versie { get; set; }

	/// <summary>
	/// De begindatum van de geldigheid van deze versie van de CATALOGUS.
	/// </summary>
	[JsonPropertyName("begindatumVersie")]
	public DateOnly? BegindatumVersie { get; set; }


	/// <summary>
	/// Om te voorkomen dat een client meerdere calls moet doen om gerelateerde resources op te halen, kan de query parameter `?expand=&lt;veldnaam&gt;` gebruikt worden om details van relaties direct mee te sturen in de response. In het object van het genoemde veld wordt dan een extra attribuut "_expand" toegevoegd.Het is ook mogelijk om de nesting van relaties te specificeren in de query parameter met behulp van de haakjes-notitie: `?expand=&lt;veldnaam&gt;(&lt;veldnaam&gt;)`. Bijvoorbeeld: `?expand=&lt;veldnaam&gt;(&lt;veldnaam&gt;)`. Bijvoorbeeld: `?expand=zaak(status)` om zowel het huidige expand attribuut binnen de eerder geëxpandeerde `zaak` te plaatsen. Verwacht wordt dat **de ZRC, DRC en BRC Expand mogelijkheid implementeren. Voor alle overige API's is dit optioneel.**Als een relatie genest wordt geëxpandeerd kan er een kettingreactie optreden. Bijvoorbeeld stel nu gevraagd wordt om `zaak(status,zaakobject,resultaat)`. Hierbij zou te verwachten zijn dat in de status en het resultaat ook weer de zaak geëxpandeerd wordt. Het expand attribuut zal in dit geval dus in 4 verschillende objecten voorkomen. Voor elk object wordt in de uitvraag van het onderliggende object alleen het expand attribuut van dat object in het resultaat mee opgenomen. Dit voorkomt kettingreacties en zorgt voor uitvragen en evenwichtige reactie. Neem de gegevens alleen op als de gebruikersrechten in orde zijn.
	/// </summary>
	[JsonPropertyName("_expand")]
	public CatalogusEmbedded? Expand { get; set; }

	/// <summary>
	/// Unmapped members are kept here; null until deserialization.
	/// </summary>
	[JsonExtensionData]
	#pragma warning disable CA2227 // Allow change to auto property for compatibility with JsonExtensionData
	public Dictionary<string, JsonElement> AdditionalProperties { get; set; } = null!;
	#pragma warning restore CA2227
}
