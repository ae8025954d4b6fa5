using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Documenten;

/// <summary>
/// Dispatch record as returned by the Documenten API. Every field is nullable, so a response that
/// leaves out a field deserializes without error and the property stays null.
/// </summary>
public sealed class Verzending
{
	/// <summary>
	/// Server-assigned address of this record; absent on objects that were never stored.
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
	/// Kept as a plain string, so any relation value the server sends is accepted without enum
	/// validation.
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
	/// Two separate JSON fields, "contactPersoon" and "contactpersoonnaam"; renaming either
	/// property's JSON name breaks round-tripping with the server.
	/// </summary>
	[JsonPropertyName("contactPersoon")]
	public string? ContactPersoon { get; set; }

	[JsonPropertyName("contactpersoonnaam")]
	public string? Contactpersoonnaam { get; set; }

	/// <summary>
	/// Domestic, foreign and postal address variants are separate objects; nothing here enforces
	/// that only one is filled.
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
	/// Nullable so that an absent flag can be told apart from an explicit false.
	/// </summary>
	[JsonPropertyName("mijnOverheid")]
	public bool? MijnOverheid { get; set; }

	[JsonPropertyName("telefoonnummer")]
	public string? Telefoonnummer { get; set; }

	/// <summary>
	/// JSON members that match no property land here on read and are written back on write. The
	/// initializer suppresses the nullable warning but leaves the value null until the serializer
	/// assigns it, so check for null before using it on a hand-built instance.
	/// </summary>
	[JsonExtensionData]
	#pragma warning disable CA2227 // Allow change to auto property for compatibility with JsonExtensionData
	public Dictionary<string, JsonElement> AdditionalProperties { get; set; } = null!;
	#pragma warning restore CA2227
}
