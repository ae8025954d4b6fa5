/*
 * Holds what a server sends under "_expand" of BesluitTypeExpanded: the full related resources
 * where the outer object has only URL strings. Each list item is an expanded type with its own
 * "_expand", so nesting can go deeper.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Catalogi;

public sealed class BesluitTypeEmbedded
{ 
	/// <summary>
	/// Kept as an untyped JsonNode, so any catalogue shape deserializes.
	/// </summary>
	[JsonPropertyName("catalogus")]
	public JsonNode? Catalogus { get; set; }

	[JsonPropertyName("zaaktypen")]
	public List<ZaakTypeExpanded>? Zaaktypen { get; set; }

	/// <summary>
	/// Informatieobjecttypen die mee gegeven moeten worden bij dit besluittype
	/// </summary>
	[JsonPropertyName("informatieobjecttypen")]
	public List<InformatieObjectTypeExpanded>? Informatieobjecttypen { get; set; }

	[JsonPropertyName("resultaattypen")]
	public List<ResultaatTypeExpanded>? Resultaattypen { get; set; }

	/// <summary>
	/// JSON properties that no member maps land here; it stays null when there are none.
	/// </summary>
	[JsonExtensionData]
	#pragma warning disable CA2227 // Allow change to auto property for compatibility with JsonExtensionData
	public Dictionary<string, JsonElement> AdditionalProperties { get; set; } = null!;
	#pragma warning restore CA2227
}
