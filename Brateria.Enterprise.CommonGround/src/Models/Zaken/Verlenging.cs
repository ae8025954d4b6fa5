/*
 * Nested JSON object with two strings, read from the "verlenging" key of Zaak; both start empty.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Zaken;

public class Verlenging
{
    [JsonPropertyName("reden")]
    public string Reden { get; set; } = string.Empty;
    
    [JsonPropertyName("duur")]
    public string Duur { get; set; } = string.Empty;
}
