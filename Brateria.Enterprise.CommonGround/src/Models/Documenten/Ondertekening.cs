/*
 * Nested JSON object with one string and a DateTime, read from the "ondertekening" key of
 * EnkelvoudigInformatieObject.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Documenten;

public class Ondertekening
{
    [JsonPropertyName("soort")]
    public string Soort { get; set; } = string.Empty;
    
    [JsonPropertyName("datum")]
    public DateTime Datum { get; set; }
}
