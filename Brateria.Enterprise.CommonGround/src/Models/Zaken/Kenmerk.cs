using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Zaken;

/// <summary>
/// An identifying mark of a case in another system: the mark and the system it comes from.
/// </summary>
public class Kenmerk
{
    [JsonPropertyName("kenmerk")]
    public string Waarde { get; set; } = string.Empty;
    
    [JsonPropertyName("bron")]
    public string Bron { get; set; } = string.Empty;
}
