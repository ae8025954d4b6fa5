/*
 * Carries the same four contact fields for sending; it has no extension-data dictionary, so only
 * these four keys are serialized.
 */
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Zaken;

public sealed class ContactPersoonRolInput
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
}
