/*
 * Holds a role's contact details as read from JSON, with keys it does not declare preserved in
 * AdditionalProperties, which the input variant omits.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Zaken;

public sealed class ContactPersoonRol
{
    [JsonPropertyName("emailadres")]
    public string? Emailadres { get; set; }
    [JsonPropertyName("functie")]
    public string? Functie { get; set; }
    [JsonPropertyName("telefoonnummer")]
    public string? Telefoonnummer { get; set; }
    /// <summary>Naam van de betrokkene</summary>
    [JsonPropertyName("naam")]
    public string? Naam { get; set; }
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}
