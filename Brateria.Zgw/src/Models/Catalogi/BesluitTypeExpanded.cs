using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Decision type as returned with optional "_expand" data.
/// </summary>
public sealed class BesluitTypeExpanded
{
	/// <summary>
	/// Server-assigned; null on objects that were not fetched.
	/// </summary>
	[JsonPropertyName("url")]
	public string? Url { get; set; }

	[JsonPropertyName("catalogus")]
	public string? Catalogus { get; set; }

	/// <summary>
	/// URLs only; the full objects come through Expand.
	/// </summary>
	[JsonPropertyName("zaaktypen")]
	public List<string>? Zaaktypen { get; set; }

	/// <summary>
	/// Kept apart from the URL list; this model does not check that the two lists match by
	/// position.
	/// </summary>
	[JsonPropertyName("zaaktypeIdentificaties")]
	public List<string>? ZaaktypeIdentificaties { get; set; }

	[JsonPropertyName("omschrijving")]
	public string? Omschrijving { get; set; }

	[JsonPropertyName("omschrijvingGeneriek")]
	public string? OmschrijvingGeneriek { get; set; }

	[JsonPropertyName("besluitcategorie")]
	public string? Besluitcategorie { get; set; }

	/// <summary>
	/// Kept as raw text; no duration parsing is done here.
	/// </summary>
	[JsonPropertyName("reactietermijn")]
	public string? Reactietermijn { get; set; }

	/// <summary>
	/// Nullable bool, so absent and false differ.
	/// </summary>
	[JsonPropertyName("publicatieIndicatie")]
	public bool? PublicatieIndicatie { get; set; }

	[JsonPropertyName("publicatietekst")]
	public string? Publicatietekst { get; set; }

	/// <summary>
	/// Raw text like the reaction term above.
	/// </summary>
	[JsonPropertyName("publicatietermijn")]
	public string? Publicatietermijn { get; set; }

	[JsonPropertyName("toelichting")]
	public string? Toelichting { get; set; }

	/// <summary>
	/// URLs of the linked document types, listed next to their descriptions.
	/// </summary>
	[JsonPropertyName("informatieobjecttypen")]
	public List<string>? Informatieobjecttypen { get; set; }

	[JsonPropertyName("informatieobjecttypeOmschrijvingen")]
	public List<string>? InformatieobjecttypeOmschrijvingen { get; set; }

	/// <summary>
	/// Validity start and end dates; the model does not check their order.
	/// </summary>
	[JsonPropertyName("beginGeldigheid")]
	public DateOnly? BeginGeldigheid { get; set; }

	[JsonPropertyName("eindeGeldigheid")]
	public DateOnly? EindeGeldigheid { get; set; }

	/// <summary>
	/// The object start and end dates are separate from the validity dates.
	/// </summary>
	[JsonPropertyName("beginObject")]
	public DateOnly? BeginObject { get; set; }

	[JsonPropertyName("eindeObject")]
	public DateOnly? EindeObject { get; set; }

	/// <summary>
	/// Indicatie dat het BesluitType in concept is.
	/// </summary>
	[JsonPropertyName("concept")]
	public bool? Concept { get; set; }


	/// <summary>
	/// Result type URLs; their descriptions follow in a separate list.
	/// </summary>
	[JsonPropertyName("resultaattypen")]
	public List<string>? Resultaattypen { get; set; }

	/// <summary>
	/// Plural JSON name; nothing ties its order to Resultaattypen.
	/// </summary>
	[JsonPropertyName("resultaattypenOmschrijving")]
	public List<string>? ResultaattypenOmschrijving { get; set; }

	/// <summary>
	/// Indicatie of een het besluit vastgelegd zal moeten worden in het archief waarin gevonden kan worden wat de zaak heeft voortbracht.
	/// </summary>
	[JsonPropertyName("vastgelegdIn")]
	public List<string>? VastgelegdIn { get; set; }

	/// <summary>
	/// Om te voorkomen dat een client meerdere calls moet doen om gerelateerde resources op te halen, kan de query parameter `?expand=&lt;veldnaam&gt;` gebruikt worden om details van relaties direct mee te sturen in de response. In het object van het genoemde veld wordt dan een extra attribuut "_expand" toegevoegd.Het is ook mogelijk om de nesting van relaties te specificeren in de query parameter met behulp van de haakjes-notitie: `?expand=&lt;veldnaam&gt;(&lt;veldnaam&gt;)`. Bijvoorbeeld: `?expand=&lt;veldnaam&gt;(&lt;veldnaam&gt;)`. Bijvoorbeeld: `?expand=zaak(status)` om zowel het huidige expand attribuut binnen de eerder geëxpandeerde `zaak` te plaatsen. Verwacht wordt dat **de ZRC, DRC en BRC Expand mogelijkheid implementeren. Voor alle overige API's is dit optioneel.**Als een relatie genest wordt geëxpandeerd kan er een kettingreactie optreden. Bijvoorbeeld stel nu gevraagd wordt om `zaak(status,zaakobject,resultaat)`. Hierbij zou te verwachten zijn dat in de status en het resultaat ook weer de zaak geëxpandeerd wordt. Het expand attribuut zal in dit geval dus in 4 verschillende objecten voorkomen. Voor elk object wordt in de uitvraag van het onderliggende object alleen het expand attribuut van dat object in het resultaat mee opgenomen. Dit voorkomt kettingreacties en zorgt voor uitvragen en evenwichtige reactie. Neem de gegevens alleen op als de gebruikersrechten in orde zijn.
	/// </summary>
	[JsonPropertyName("_expand")]
	public BesluitTypeEmbedded? Expand { get; set; }

	/// <summary>
	/// Catches unmapped members; null until deserialization.
	/// </summary>
	[JsonExtensionData]
	#pragma warning disable CA2227 // Allow change to auto property for compatibility with JsonExtensionData
	public Dictionary<string, JsonElement> AdditionalProperties { get; set; } = null!;
	#pragma warning restore CA2227
}
