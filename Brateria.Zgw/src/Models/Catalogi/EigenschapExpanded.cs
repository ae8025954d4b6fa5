using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Case property definition with optional "_expand" data.
/// </summary>
public sealed class EigenschapExpanded
{
	/// <summary>
	/// Server-assigned; null on objects that were not fetched.
	/// </summary>
	[JsonPropertyName("url")]
	public string? Url { get; set; }

	/// <summary>
	/// De naam van het EIGENSCHAP zoals gebruikt in ZAKEN (max. 20 tekens).
	/// </summary>
	[JsonPropertyName("naam")]
	public string Naam { get; set; }

	/// <summary>
	/// URL of the catalogue; the expanded version comes under Expand.
	/// </summary>
	[JsonPropertyName("catalogus")]
	public string? Catalogus { get; set; }

	/// <summary>
	/// Een passende definitie voor het EIGENSCHAP.
	/// </summary>
	[JsonPropertyName("definitie")]
	public string Definitie { get; set; }

	/// <summary>
	/// Nested format rules; null when absent.
	/// </summary>
	[JsonPropertyName("specificatie")]
	public EigenschapSpecificatie? Specificatie { get; set; }

	/// <summary>
	/// Hulptekst die toegevoegd kan worden bij het EIGENSCHAP.
	/// </summary>
	[JsonPropertyName("toelichting")]
	public string? Toelichting { get; set; }

	/// <summary>
	/// URL reference, with the case type's identification in the next field.
	/// </summary>
	[JsonPropertyName("zaaktype")]
	public string? Zaaktype { get; set; }

	/// <summary>
	/// De unieke identificatie van het ZAAKTYPE.
	/// </summary>
	[JsonPropertyName("zaaktypeIdentificatie")]
	public string? ZaaktypeIdentificatie { get; set; }

	/// <summary>
	/// Optional URL; the expanded version comes under "_expand".
	/// </summary>
	[JsonPropertyName("statustype")]
	public string? Statustype { get; set; }

	/// <summary>
	/// De datum waarop het EIGENSCHAP is voorzien van wettelijk boekingskracht.
	/// </summary>
	[JsonPropertyName("beginGeldigheid")]
	public DateOnly? BeginGeldigheid { get; set; }

	/// <summary>
	/// De datum waarop het EIGENSCHAP zijn wettelijke boekingskracht heeft verloren.
	/// </summary>
	[JsonPropertyName("eindeGeldigheid")]
	public DateOnly? EindeGeldigheid { get; set; }

	/// <summary>
	/// De datum waarop het voorkomen van het EIGENSCHAP is begonnen in de werkelijkheid.
	/// </summary>
	[JsonPropertyName("beginObject")]
	public DateOnly? BeginObject { get; set; }

	/// <summary>
	/// De datum waarop het voorkomen van het EIGENSCHAP is geeindigd in de werkelijkheid.
	/// </summary>
	[JsonPropertyName("eindeObject")]
	public DateOnly? EindeObject { get; set; }


	/// <summary>
	/// Om te voorkomen dat een client meerdere calls moet doen om gerelateerde resources op te halen, kan de query parameter `?expand=&lt;veldnaam&gt;` gebruikt worden om details van relaties direct mee te sturen in de response. In het object van het genoemde veld wordt dan een extra attribuut "_expand" toegevoegd.Het is ook mogelijk om de nesting van relaties te specificeren in de query parameter met behulp van de haakjes-notitie: `?expand=&lt;veldnaam&gt;(&lt;veldnaam&gt;)`. Bijvoorbeeld: `?expand=&lt;veldnaam&gt;(&lt;veldnaam&gt;)`. Bijvoorbeeld: `?expand=zaak(status)` om zowel het huidige expand attribuut binnen de eerder geëxpandeerde `zaak` te plaatsen. Verwacht wordt dat **de ZRC, DRC en BRC Expand mogelijkheid implementeren. Voor alle overige API's is dit optioneel.**Als een relatie genest wordt geëxpandeerd kan er een kettingreactie optreden. Bijvoorbeeld stel nu gevraagd wordt om `zaak(status,zaakobject,resultaat)`. Hierbij zou te verwachten zijn dat in de status en het resultaat ook weer de zaak geëxpandeerd wordt. Het expand attribuut zal in dit geval dus in 4 verschillende objecten voorkomen. Voor elk object wordt in de uitvraag van het onderliggende object alleen het expand attribuut van dat object in het resultaat mee opgenomen. Dit voorkomt kettingreacties en zorgt voor uitvragen en evenwichtige reactie. Neem de gegevens alleen op als de gebruikersrechten in orde zijn.
	/// </summary>
	[JsonPropertyName("_expand")]
	public EigenschapEmbedded? Expand { get; set; }

	/// <summary>
	/// Unmapped members are kept here; null until deserialization.
	/// </summary>
	[JsonExtensionData]
	#pragma warning disable CA2227 // Allow change to auto property for compatibility with JsonExtensionData
	public Dictionary<string, JsonElement> AdditionalProperties { get; set; } = null!;
	#pragma warning restore CA2227
}
