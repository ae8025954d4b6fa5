using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models;

/// <summary>
/// One page of a ZGW list. Next and Previous are the URLs of the neighbouring pages, null at either end.
/// </summary>
public class ZgwPagedResponse<T>
{
    [JsonPropertyName("count")]
    public int Count { get; set; }
    
    [JsonPropertyName("next")]
    public string? Next { get; set; }
    
    [JsonPropertyName("previous")]
    public string? Previous { get; set; }
    
    [JsonPropertyName("results")]
    public List<T> Results { get; set; } = new();
}
