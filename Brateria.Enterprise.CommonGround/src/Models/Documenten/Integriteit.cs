/*
 * Nested JSON object with two strings and a DateTime, read from the "integriteit" key of
 * EnkelvoudigInformatieObject.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Documenten;

public class Integriteit
{
    [JsonPropertyName("algoritme")]
    public string Algoritme { get; set; } = string.Empty;
    
    [JsonPropertyName("waarde")]
    public string Waarde { get; set; } = string.Empty;
    
    /// <summary>
    /// Non-nullable, so a missing key leaves default(DateTime).
    /// </summary>
    [JsonPropertyName("datum")]
    public DateTime Datum { get; set; }
}
