using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Zaken;

/// <summary>
/// Request body for a new status of a case.
/// </summary>
public class CreateStatusRequest
{
    [JsonPropertyName("zaak")]
    public string Zaak { get; set; } = string.Empty;
    
    [JsonPropertyName("statustype")]
    public string StatusType { get; set; } = string.Empty;
    
    [JsonPropertyName("datum_status_gezet")]
    public DateTime DatumStatusGezet { get; set; }
    
    [JsonPropertyName("statustoelichting")]
    public string? Statustoelichting { get; set; }
}
