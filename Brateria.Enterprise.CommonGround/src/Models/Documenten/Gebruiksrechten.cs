/*
 * Maps a JSON object with one string, a required start DateTime, an optional end DateTime and a
 * text value onto a ZgwResource subclass.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Documenten;

public class Gebruiksrechten : ZgwResource
{
    [JsonPropertyName("informatieobject")]
    public string InformatieObject { get; set; } = string.Empty;
    
    [JsonPropertyName("startdatum")]
    public DateTime Startdatum { get; set; }
    
    /// <summary>
    /// Nullable, so a missing key stays null, unlike Startdatum, which falls back to
    /// default(DateTime).
    /// </summary>
    [JsonPropertyName("einddatum")]
    public DateTime? Einddatum { get; set; }
    
    [JsonPropertyName("omschrijving_voorwaarden")]
    public string OmschrijvingVoorwaarden { get; set; } = string.Empty;
}
