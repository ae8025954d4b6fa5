/*
 * Carries the "_expand" payload of VerzendingExpanded, where the informatieobject URL becomes the
 * full expanded document.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Documenten;

public sealed class VerzendingEmbedded
{ 
	[JsonPropertyName("informatieobject")]
	public EnkelvoudigInformatieObjectExpanded? Informatieobject { get; set; }

	/// <summary>
	/// Null unless the JSON holds properties no member maps.
	/// </summary>
	[JsonExtensionData]
	#pragma warning disable CA2227 // Allow change to auto property for compatibility with JsonExtensionData
	public Dictionary<string, JsonElement> AdditionalProperties { get; set; } = null!;
	#pragma warning restore CA2227
}
