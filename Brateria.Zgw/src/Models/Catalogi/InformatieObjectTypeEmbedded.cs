using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Expanded relations of a document type.
/// </summary>
public sealed class InformatieObjectTypeEmbedded
{ 
	/// <summary>
	/// The catalogue is untyped, while the case and decision types are typed.
	/// </summary>
	[JsonPropertyName("catalogus")]
	public JsonNode? Catalogus { get; set; }

	/// <summary>
	/// De ZAAKTYPEn waaraan het INFORMATIEOBJECTTYPE gekoppeld is.
	/// </summary>
	[JsonPropertyName("zaaktypen")]
	public List<ZaakTypeExpanded>? Zaaktypen { get; set; }

	/// <summary>
	/// De BESLUITTYPEn waaraan het INFORMATIEOBJECTTYPE gekoppeld is.
	/// </summary>
	[JsonPropertyName("besluittypen")]
	public List<BesluitTypeExpanded>? Besluittypen { get; set; }

	/// <summary>
	/// Other relations land here; null until deserialization.
	/// </summary>
	[JsonExtensionData]
	#pragma warning disable CA2227 // Allow change to auto property for compatibility with JsonExtensionData
	public Dictionary<string, JsonElement> AdditionalProperties { get; set; } = null!;
	#pragma warning restore CA2227
}
