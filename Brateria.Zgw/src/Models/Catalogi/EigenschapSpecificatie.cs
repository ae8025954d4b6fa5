using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// Format rules for a property. Lengte and Kardinaliteit are strings, so numeric limits are not
/// parsed or checked here.
/// </summary>
public sealed class EigenschapSpecificatie
{
	/// <summary>
	/// De naam waaronder het EIGENSCHAP binnen een ZAAK bekend is, OF het stramien voor de naam waaronder de instanties van th EIGENSCHAPen een ZAAK bekend zijn.
	/// </summary>
	[JsonPropertyName("groep")]
	public string Groep { get; set; }

	/// <summary>
	/// Kies een van de gestandaardiseerde formaten voor het de gegevensinhoud van het EIGENSCHAP, namelijk tekst, getal, datum, of een uit 2 tot 36 tekenreeksen te kiezen keuzelijst.
	/// </summary>
	[JsonPropertyName("formaat")]
	public string Formaat { get; set; }

	/// <summary>
	/// Het maximale aantal tekens dat het Eigenschap mag bevatten.
	/// </summary>
	[JsonPropertyName("lengte")]
	public string Lengte { get; set; }

	/// <summary>
	/// Aantal instanties van EIGENSCHAP + EIGENSCHAPWAARDE dat bij een ZAAK, een STATUS, of een RESULTAAT hoort waarbij het EIGENSCHAP is gedefinieerd.
	/// </summary>
	[JsonPropertyName("kardinaliteit")]
	public string Kardinaliteit { get; set; }

	/// <summary>
	/// Kies uit 2 tot 36 keuzemogelijkheden als waarde voor het te kiezen gegevensformaat.
	/// </summary>
	[JsonPropertyName("waardenverzameling")]
	public List<string>? Waardenverzameling { get; set; }

	/// <summary>
	/// Unknown members are kept here; null until set.
	/// </summary>
	[JsonExtensionData]
	#pragma warning disable CA2227 // Allow change to auto property for compatibility with JsonExtensionData
	public Dictionary<string, JsonElement> AdditionalProperties { get; set; } = null!;
	#pragma warning restore CA2227
}
