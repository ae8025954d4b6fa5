using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Rules for deriving the archiving date. Only Afleidingswijze is non-nullable; the other fields
/// depend on it and are optional.
/// </summary>
public sealed class BrondatumArchiefprocedure
{
	/// <summary>
	/// Kies-lijst nummer uit Selectielijst Archiefbescheiden 2020 gemeenten en intergemeentelijke organen. Waable values: als, dat, vpe, ds, ingangsdatum_besluit, termijn.
	/// </summary>
	[JsonPropertyName("afleidingswijze")]
	public string Afleidingswijze { get; set; }

	/// <summary>
	/// Name of the attribute that supplies the date; its use depends on the chosen derivation
	/// method.
	/// </summary>
	[JsonPropertyName("datumkenmerk")]
	public string? Datumkenmerk { get; set; }

	/// <summary>
	/// Nullable so that "not stated" differs from false.
	/// </summary>
	[JsonPropertyName("einddatumBekend")]
	public bool? EinddatumBekend { get; set; }

	/// <summary>
	/// Object type that holds the date attribute.
	/// </summary>
	[JsonPropertyName("objecttype")]
	public string? Objecttype { get; set; }

	/// <summary>
	/// De naam van de registratie waarin het attribuut waarop de BrondatumArchiefprocedure gebaseerd is te vinden is.
	/// </summary>
	[JsonPropertyName("registratie")]
	public string? Registratie { get; set; }

	/// <summary>
	/// Het kenmerk van het procestype in de applicatie van de behandelende organisatie.
	/// </summary>
	[JsonPropertyName("procestermijn")]
	public string? Procestermijn { get; set; }

	/// <summary>
	/// Catches unmapped members; null until deserialization.
	/// </summary>
	[JsonExtensionData]
	#pragma warning disable CA2227 // Allow change to auto property for compatibility with JsonExtensionData
	public Dictionary<string, JsonElement> AdditionalProperties { get; set; } = null!;
	#pragma warning restore CA2227
}
