using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Source case-type reference; identification and description are non-nullable but have no
/// initializer.
/// </summary>
public sealed class BronZaaktype
{
	/// <summary>
	/// Optional URL; the other two fields are the required ones.
	/// </summary>
	[JsonPropertyName("url")]
	public string? Url { get; set; }

	/// <summary>
	/// De (interne) identificator van het KNOWN ZAAKTYPE bij de gemeente, leverancier of in de bronapplicatie.
	/// </summary>
	[JsonPropertyName("identificatie")]
	public string Identificatie { get; set; }

	/// <summary>
	/// De omschrijving of naam van het KNOWN ZAAKTYPE bij de gemeente, leverancier of in de bronapplicatie.
	/// </summary>
	[JsonPropertyName("omschrijving")]
	public string Omschrijving { get; set; }

	/// <summary>
	/// Catches unmapped members; null until the serializer assigns it.
	/// </summary>
	[JsonExtensionData]
	#pragma warning disable CA2227 // Allow change to auto property for compatibility with JsonExtensionData
	public Dictionary<string, JsonElement> AdditionalProperties { get; set; } = null!;
	#pragma warning restore CA2227
}
