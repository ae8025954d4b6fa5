/*
 * Carries the "_expand" payload of EigenschapExpanded. It keeps the related catalogus, zaaktype
 * and statustype each as an untyped JsonNode, so no typed model limits their shape.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Catalogi;

public sealed class EigenschapEmbedded
{ 
	[JsonPropertyName("catalogus")]
	public JsonNode? Catalogus { get; set; }

	[JsonPropertyName("zaaktype")]
	public JsonNode? Zaaktype { get; set; }

	[JsonPropertyName("statustype")]
	public JsonNode? Statustype { get; set; }

	/// <summary>
	/// Collects unmapped properties; it may stay null.
	/// </summary>
	[JsonExtensionData]
	#pragma warning disable CA2227 // Allow change to auto property for compatibility with JsonExtensionData
	public Dictionary<string, JsonElement> AdditionalProperties { get; set; } = null!;
	#pragma warning restore CA2227
}
