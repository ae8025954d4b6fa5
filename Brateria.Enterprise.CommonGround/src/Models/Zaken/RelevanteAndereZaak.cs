using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Zaken;

/// <summary>
/// Another case this case relates to, and the kind of relation.
/// </summary>
public class RelevanteAndereZaak
{
    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;
    
    [JsonPropertyName("aard_relatie")]
    public string AardRelatie { get; set; } = string.Empty;
}
