using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Catalogi;

/// <summary>
/// Reference to a business process with a name and a URL link.
/// </summary>
public class ReferentieProces
{
    /// <summary>
    /// Display name of the business process.
    /// </summary>
    [JsonPropertyName("naam")]
    public string Naam { get; set; } = string.Empty;
    
    /// <summary>
    /// URL reference to the business process.
    /// </summary>
    [JsonPropertyName("link")]
    public string Link { get; set; } = string.Empty;
}
