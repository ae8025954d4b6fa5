/*
 * Request body with five nullable values, so a caller can set any subset of them.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Zaken;

public class UpdateZaakRequest
{
    [JsonPropertyName("omschrijving")]
    public string? Omschrijving { get; set; }
    
    [JsonPropertyName("toelichting")]
    public string? Toelichting { get; set; }
    
    [JsonPropertyName("einddatum")]
    public DateTime? Einddatum { get; set; }
    
    [JsonPropertyName("einddatum_gepland")]
    public DateTime? EinddatumGepland { get; set; }
    
    /// <summary>
    /// Null and an empty list differ: an empty list is written as [], while null is written as JSON
    /// null or left out, depending on the serializer options used.
    /// </summary>
    [JsonPropertyName("producten_of_diensten")]
    public List<string>? ProductenOfDiensten { get; set; }
}
