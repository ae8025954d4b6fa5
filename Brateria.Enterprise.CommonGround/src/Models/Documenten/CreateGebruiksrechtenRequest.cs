/*
 * Request body with the same four JSON keys as Gebruiksrechten, without its ZgwResource base.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Documenten;

public class CreateGebruiksrechtenRequest
{
    [JsonPropertyName("informatieobject")]
    public string InformatieObject { get; set; } = string.Empty;
    
    [JsonPropertyName("startdatum")]
    public DateTime Startdatum { get; set; }
    
    /// <summary>
    /// Startdatum is non-nullable and is written as default(DateTime) if never set; Einddatum stays
    /// null when unset.
    /// </summary>
    [JsonPropertyName("einddatum")]
    public DateTime? Einddatum { get; set; }
    
    [JsonPropertyName("omschrijving_voorwaarden")]
    public string OmschrijvingVoorwaarden { get; set; } = string.Empty;
}
