/*
 * Carries the "_expand" payload of CatalogusExpanded. Where that type lists zaaktypen,
 * besluittypen and informatieobjecttypen as URL strings, these lists hold the full objects, and
 * each of those has its own "_expand" for deeper nesting.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Catalogi;

public sealed class CatalogusEmbedded
{ 
	/// <summary>
	/// De ZAAKTYPEn die ontwikkeld zijn onder functioneel beheer van de CATALOGUS
	/// </summary>
	[JsonPropertyName("zaaktypen")]
	public List<ZaakTypeExpanded>? Zaaktypen { get; set; }

	[JsonPropertyName("besluittypen")]
	public List<BesluitTypeExpanded>? Besluittypen { get; set; }

	[JsonPropertyName("informatieobjecttypen")]
	public List<InformatieObjectTypeExpanded>? Informatieobjecttypen { get; set; }

	/// <summary>
	/// Null unless the JSON holds properties no member maps.
	/// </summary>
	[JsonExtensionData]
	#pragma warning disable CA2227 // Allow change to auto property for compatibility with JsonExtensionData
	public Dictionary<string, JsonElement> AdditionalProperties { get; set; } = null!;
	#pragma warning restore CA2227
}
