using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Zaken;

/// <summary>
/// Request body for a new role of a party in a case.
/// </summary>
public class CreateRolRequest
{
    [JsonPropertyName("zaak")]
    public string Zaak { get; set; } = string.Empty;
    
    [JsonPropertyName("betrokkene")]
    public string? Betrokkene { get; set; }
    
    [JsonPropertyName("betrokkene_type")]
    public string BetrokkeneType { get; set; } = string.Empty;
    
    [JsonPropertyName("roltype")]
    public string RolType { get; set; } = string.Empty;
    
    [JsonPropertyName("roltoelichting")]
    public string Roltoelichting { get; set; } = string.Empty;
}
