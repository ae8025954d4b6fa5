/*
 * Pairs the old and new JSON objects of one change, kept untyped so the fields of any resource
 * fit.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Documenten;

public sealed class Wijzigingen
{
	/// <summary>
	/// The type is non-nullable, but there is no initializer, so this is null when "oud" is missing
	/// or null.
	/// </summary>
	[JsonPropertyName("oud")]
	public JsonObject Oud { get; set; }

	[JsonPropertyName("nieuw")]
	public JsonObject Nieuw { get; set; }

	[JsonExtensionData]
	#pragma warning disable CA2227 // Allow change to auto property for compatibility with JsonExtensionData
	public Dictionary<string, JsonElement> AdditionalProperties { get; set; } = null!;
	#pragma warning restore CA2227
}
