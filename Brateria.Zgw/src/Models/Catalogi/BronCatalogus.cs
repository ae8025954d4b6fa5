using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Source catalogue reference with required domain and RSIN.
/// </summary>
public sealed class BronCatalogus
{
	/// <summary>
	/// Null when not provided by the server.
	/// </summary>
	[JsonPropertyName("url")]
	public string? Url { get; set; }

	/// <summary>
	/// Domeinssleutelwaarde van de KnownZaaktype.
	/// </summary>
	[JsonPropertyName("domein")]
	public string Domein { get; set; }

	/// <summary>
	/// Het 'Rechtspersonen en Samenwerkingsverbanden Informatienummer', zoals bedoeld in de Wet digitale overheid. Nummer waaronder in het kader van die wet de gegevens worden bijgehouden, bedoeld onder a, b, c, d, e, i, j, l en m van de Handelsregisterwet 2007.
	/// </summary>
	[JsonPropertyName("rsin")]
	public string Rsin { get; set; }

	/// <summary>
	/// Unknown members are kept here for round-trip; null on a hand-built instance.
	/// </summary>
	[JsonExtensionData]
	#pragma warning disable CA2227 // Allow change to auto property for compatibility with JsonExtensionData
	public Dictionary<string, JsonElement> AdditionalProperties { get; set; } = null!;
	#pragma warning restore CA2227
}
