using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// One item of a checklist; only the name is non-nullable.
/// </summary>
public sealed class CheckListItem
{
	/// <summary>
	/// De naam van het item op de checklist.
	/// </summary>
	[JsonPropertyName("itemnaam")]
	public string Itemnaam { get; set; }

	/// <summary>
	/// Een toelichting op het onderwerp dat aan de orde is bij dit checklistitem.
	/// </summary>
	[JsonPropertyName("toelichting")]
	public string? Toelichting { get; set; }

	/// <summary>
	/// Een vraag die in de digitale checklist voor behandelaars als hulpmiddel wordt gebruikt om te beoordelen of het item naar tevredenheid is afgewerkt
	/// </summary>
	[JsonPropertyName("vraagstelling")]
	public string? Vraagstelling { get; set; }

	/// <summary>
	/// Geeft aan of het een verplicht checklistitem betreft of niet.
	/// </summary>
	[JsonPropertyName("verplicht")]
	public bool? Verplicht { get; set; }

	/// <summary>
	/// Holds unknown members; null until the serializer sets it.
	/// </summary>
	[JsonExtensionData]
	#pragma warning disable CA2227 // Allow change to auto property for compatibility with JsonExtensionData
	public Dictionary<string, JsonElement> AdditionalProperties { get; set; } = null!;
	#pragma warning restore CA2227
}
