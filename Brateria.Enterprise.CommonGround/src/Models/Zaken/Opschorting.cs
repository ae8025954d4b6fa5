using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Zaken;

/// <summary>
/// Suspension of a case: whether it is suspended, and why.
/// </summary>
public class Opschorting
{
    [JsonPropertyName("indicatie")]
    public bool Indicatie { get; set; }
    
    [JsonPropertyName("reden")]
    public string Reden { get; set; } = string.Empty;
}
