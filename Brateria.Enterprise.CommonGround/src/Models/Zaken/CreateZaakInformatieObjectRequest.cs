using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Zaken;

/// <summary>
/// Links a document to a case.
/// </summary>
public class CreateZaakInformatieObjectRequest
{
    /// <summary>
    /// The two links default to empty strings, so they are never null; title and description may
    /// be.
    /// </summary>
    [JsonPropertyName("informatieobject")]
    public string InformatieObject { get; set; } = string.Empty;
    
    [JsonPropertyName("zaak")]
    public string Zaak { get; set; } = string.Empty;
    
    [JsonPropertyName("titel")]
    public string? Titel { get; set; }
    
    [JsonPropertyName("beschrijving")]
    public string? Beschrijving { get; set; }
}
