/*
 * Maps a JSON object onto a ZgwResource subclass with six strings and a non-nullable registration
 * DateTime. It reads the same keys that CreateObjectInformatieObjectRequest sends, plus
 * registratiedatum and aard_relatie_weergave.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Documenten;

public class ObjectInformatieObject : ZgwResource
{
    [JsonPropertyName("informatieobject")]
    public string InformatieObject { get; set; } = string.Empty;
    
    [JsonPropertyName("object")]
    public string Object { get; set; } = string.Empty;
    
    [JsonPropertyName("object_type")]
    public string ObjectType { get; set; } = string.Empty;
    
    /// <summary>
    /// Non-nullable, so a missing key leaves default(DateTime) rather than null.
    /// </summary>
    [JsonPropertyName("registratiedatum")]
    public DateTime Registratiedatum { get; set; }
    
    [JsonPropertyName("aard_relatie_weergave")]
    public string AardRelatieWeergave { get; set; } = string.Empty;
    
    /// <summary>
    /// Titel and Beschrijving are non-nullable here, though nullable on the request type, so absent
    /// keys give empty strings.
    /// </summary>
    [JsonPropertyName("titel")]
    public string Titel { get; set; } = string.Empty;
    
    [JsonPropertyName("beschrijving")]
    public string Beschrijving { get; set; } = string.Empty;
}
