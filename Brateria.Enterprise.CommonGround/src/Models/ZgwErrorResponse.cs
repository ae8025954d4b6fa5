using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models;

/// <summary>
/// Problem details a ZGW API returns with an error status.
/// </summary>
public class ZgwErrorResponse
{
    [JsonPropertyName("code")]
    public string? Code { get; set; }
    
    [JsonPropertyName("title")]
    public string? Title { get; set; }
    
    [JsonPropertyName("detail")]
    public string? Detail { get; set; }
}
