/*
 * Maps a JSON object onto a ZgwResource subclass with four strings, a required DateTime, a flag
 * and a list of strings. Absent keys keep each property's starting value.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Zaken;

public class Status : ZgwResource
{
    [JsonPropertyName("zaak")]
    public string Zaak { get; set; } = string.Empty;
    
    [JsonPropertyName("statustype")]
    public string StatusType { get; set; } = string.Empty;
    
    /// <summary>
    /// Non-nullable, so a missing key leaves default(DateTime).
    /// </summary>
    [JsonPropertyName("datum_status_gezet")]
    public DateTime DatumStatusGezet { get; set; }
    
    [JsonPropertyName("statustoelichting")]
    public string Statustoelichting { get; set; } = string.Empty;
    
    /// <summary>
    /// False unless the JSON sets it to true.
    /// </summary>
    [JsonPropertyName("indicatie_laatst_gezette_status")]
    public bool IndicatieLaatstGezetteStatus { get; set; }
    
    [JsonPropertyName("gezetdoor")]
    public string Gezetdoor { get; set; } = string.Empty;
    
    [JsonPropertyName("zaakinformatieobjecten")]
    public List<string> Zaakinformatieobjecten { get; set; } = new();
}
