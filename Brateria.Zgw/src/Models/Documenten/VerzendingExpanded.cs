using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Documenten;

/// <summary>
/// Same fields as Verzending plus the "_expand" payload; keep the two classes in step when adding
/// fields.
/// </summary>
public sealed class VerzendingExpanded
{
	/// <summary>
	/// Null when the object was not read from the server.
	/// </summary>
	[JsonPropertyName("url")]
	public string? Url { get; set; }

	/// <summary>
	/// URL naar het OBJECT in een andere API
	/// Note: Veld 'betrokkene' mag expanded met details over zaak gezet worden.Meer details over de expand parameters in de Notificaties API
	/// </summary>
	[JsonPropertyName("betrokkene")]
	public string? Betrokkene { get; set; }

	/// <summary>
	/// URL naar het INFORMATIEOBJECT in de Documenten API waarover een verzending geregistreerd wordt.
	/// </summary>
	[JsonPropertyName("informatieobject")]
	public string? Informatieobject { get; set; }

	/// <summary>
	/// Free string, not an enum, so values the server adds later still deserialize.
	/// </summary>
	[JsonPropertyName("aardRelatie")]
	public string? AardRelatie { get; set; }

	[JsonPropertyName("toelichting")]
	public string? Toelichting { get; set; }


	/// <summary>
	/// De datum waarop het document ontvangen is.
	/// </summary>
	[JsonPropertyName("ontvangstdatum")]
	public DateOnly? Ontvangstdatum { get; set; }

	/// <summary>
	/// De datum waarop het document verzonden is.
	/// </summary>
	[JsonPropertyName("verzenddatum")]
	public DateOnly? Verzenddatum { get; set; }


	/// <summary>
	/// The JSON names differ only in spelling and case; both map to separate properties.
	/// </summary>
	[JsonPropertyName("contactPersoon")]
	public string? ContactPersoon { get; set; }

	[JsonPropertyName("contactpersoonnaam")]
	public string? Contactpersoonnaam { get; set; }

	/// <summary>
	/// The address types are shared with Verzending, so a change there affects both models.
	/// </summary>
	[JsonPropertyName("binnenlandsCorrespondentieadres")]
	public BinnenlandsCorrespondentieadresVerzending? BinnenlandsCorrespondentieadres { get; set; }

	[JsonPropertyName("buitenlandsCorrespondentieadres")]
	public BuitenlandsCorrespondentieadresVerzending? BuitenlandsCorrespondentieadres { get; set; }

	[JsonPropertyName("correspondentiePostadres")]
	public BuitenlandsCorrespondentiepostadresVerzending? CorrespondentiePostadres { get; set; }

	[JsonPropertyName("faxnummer")]
	public string? Faxnummer { get; set; }

	[JsonPropertyName("emailadres")]
	public string? Emailadres { get; set; }

	/// <summary>
	/// Nullable bool: absent and false are different states.
	/// </summary>
	[JsonPropertyName("mijnOverheid")]
	public bool? MijnOverheid { get; set; }

	/// <summary>
	/// Left null when the server omits it.
	/// </summary>
	[JsonPropertyName("telefoonnummer")]
	public string? Telefoonnummer { get; set; }


	/// <summary>
	/// Om te voorkomen dat een client meerdere calls moet doen om gerelateerde resources op te halen, kan de query parameter `?expand=&lt;veldnaam&gt;` gebruikt worden om details van relaties direct mee te sturen in de response. In het object van het genoemde veld wordt dan een extra attribuut "_expand" toegevoegd.Het is ook mogelijk om de nesting van relaties te specificeren in de query parameter met behulp van de haakjes-notitie: `?expand=&lt;veldnaam&gt;(&lt;veldnaam&gt;)`. Bijvoorbeeld: `?expand=&lt;veldnaam&gt;(&lt;veldnaam&gt;)`. Bijvoorbeeld: `?expand=zaak(status)` om zowel het huidige expand attribuut binnen de eerder geëxpandeerde `zaak` te plaatsen. Verwacht wordt dat **de ZRC, DRC en BRC Expand mogelijkheid implementeren. Voor alle overige API's is dit optioneel.**Als een relatie genest wordt geëxpandeerd kan er een kettingreactie optreden. Bijvoorbeeld stel nu gevraagd wordt om `zaak(status,zaakobject,resultaat)`. Hierbij zou te verwachten zijn dat in de status en het resultaat ook weer de zaak geëxpandeerd wordt. Het expand attribuut zal in dit geval dus in 4 verschillende objecten voorkomen. Voor elk object wordt in de uitvraag van het onderliggende object alleen het expand attribuut van dat object in het resultaat mee opgenomen. Dit voorkomt kettingreacties en zorgt voor uitvragen en evenwichtige reactie. Neem de gegevens alleen op als de gebruikersrechten in orde zijn.
	/// </summary>
	[JsonPropertyName("_expand")]
	public VerzendingEmbedded? Expand { get; set; }

	/// <summary>
	/// Catches members not mapped above, including ones that appear in a response without an expand
	/// request. It is null until deserialization fills it.
	/// </summary>
	[JsonExtensionData]
	#pragma warning disable CA2227 // Allow change to auto property for compatibility with JsonExtensionData
	public Dictionary<string, JsonElement> AdditionalProperties { get; set; } = null!;
	#pragma warning restore CA2227
}
