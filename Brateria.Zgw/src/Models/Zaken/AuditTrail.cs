/*
 * Maps one audit-trail entry to and from JSON. Each property binds to the camel-case key named in
 * its JsonPropertyName attribute. Keys the class does not declare are collected in
 * AdditionalProperties through JsonExtensionData, so they are kept when an entry is read and
 * written back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Brateria.Zgw.Models.Documenten;

namespace Brateria.Zgw.Models.Zaken;

public sealed class AuditTrail
{
    [JsonPropertyName("uuid")]
    public string? Uuid { get; set; }
    [JsonPropertyName("bron")]
    public string? Bron { get; set; }
    [JsonPropertyName("applicatieId")]
    public string? ApplicatieId { get; set; }
    [JsonPropertyName("applicatieWeergave")]
    public string? ApplicatieWeergave { get; set; }
    [JsonPropertyName("gebruikersId")]
    public string? GebruikersId { get; set; }
    [JsonPropertyName("gebruikersWeergave")]
    public string? GebruikersWeergave { get; set; }
    [JsonPropertyName("actie")]
    public string? Actie { get; set; }
    /// <summary>Geef de waarde van `actie` weer in het Nederlands.</summary>
    [JsonPropertyName("actieWeergave")]
    public string? ActieWeergave { get; set; }
    /// <summary>
    /// Nullable like the other scalars, so a missing or null "resultaat" key leaves it null rather
    /// than zero.
    /// </summary>
    [JsonPropertyName("resultaat")]
    public long? Resultaat { get; set; }
    [JsonPropertyName("hoofdObject")]
    public string? HoofdObject { get; set; }
    [JsonPropertyName("resource")]
    public string? Resource { get; set; }
    [JsonPropertyName("resourceUrl")]
    public string? ResourceUrl { get; set; }
    [JsonPropertyName("toelichting")]
    public string? Toelichting { get; set; }
    [JsonPropertyName("resourceWeergave")]
    public string? ResourceWeergave { get; set; }
    /// <remarks>
    /// Format: date-time
    /// </remarks>
    [JsonPropertyName("aanmaakdatum")]
    public System.DateTimeOffset? Aanmaakdatum { get; set; }
    /// <summary>
    /// Initialized with default!, so it stays null until the JSON supplies a "wijzigingen" object;
    /// the non-nullable type does not guarantee a value.
    /// </summary>
    [JsonPropertyName("wijzigingen")]
    public Wijzigingen Wijzigingen { get; set; } = default!;
    /// <summary>
    /// Receives every JSON key not matched by a property above, and writes those keys out again on
    /// serialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}
