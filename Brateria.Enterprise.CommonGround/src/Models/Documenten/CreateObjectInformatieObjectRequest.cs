/*
 * Request body with five JSON keys, the same as ObjectInformatieObject except that
 * registratiedatum and aard_relatie_weergave are not present.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Documenten;

public class CreateObjectInformatieObjectRequest
{
    [JsonPropertyName("informatieobject")]
    public string InformatieObject { get; set; } = string.Empty;
    
    [JsonPropertyName("object")]
    public string Object { get; set; } = string.Empty;
    
    [JsonPropertyName("object_type")]
    public string ObjectType { get; set; } = string.Empty;
    
    /// <summary>
    /// Only Titel and Beschrijving are nullable; the other three properties start as empty strings
    /// and are sent as such if never assigned.
    /// </summary>
    [JsonPropertyName("titel")]
    public string? Titel { get; set; }
    
    [JsonPropertyName("beschrijving")]
    public string? Beschrijving { get; set; }
}
