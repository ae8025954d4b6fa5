using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models;

/// <summary>
/// Base of every ZGW resource: the URL that identifies it, which the other resources refer to.
/// </summary>
public class ZgwResource
{
    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;
}
