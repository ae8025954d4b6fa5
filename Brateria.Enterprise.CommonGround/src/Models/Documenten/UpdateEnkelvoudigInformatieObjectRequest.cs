/*
 * Request body of six strings, all nullable, so a caller can set any subset. Whether unset ones
 * are written as JSON null or left out depends on the serializer options used.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Documenten;

public class UpdateEnkelvoudigInformatieObjectRequest
{
    [JsonPropertyName("titel")]
    public string? Titel { get; set; }
    
    [JsonPropertyName("beschrijving")]
    public string? Beschrijving { get; set; }
    
    [JsonPropertyName("vertrouwelijkheidaanduiding")]
    public string? Vertrouwelijkheidaanduiding { get; set; }
    
    [JsonPropertyName("auteur")]
    public string? Auteur { get; set; }
    
    [JsonPropertyName("status")]
    public string? Status { get; set; }
    
    [JsonPropertyName("taal")]
    public string? Taal { get; set; }
}
