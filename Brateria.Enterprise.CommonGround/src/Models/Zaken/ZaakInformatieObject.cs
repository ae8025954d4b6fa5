/*
 * Maps a JSON object onto a ZgwResource subclass with five strings and a registration DateTime,
 * using the same keys as ObjectInformatieObject except that zaak replaces object and object_type.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Zaken;

public class ZaakInformatieObject : ZgwResource
{
    [JsonPropertyName("informatieobject")]
    public string InformatieObject { get; set; } = string.Empty;
    
    [JsonPropertyName("zaak")]
    public string Zaak { get; set; } = string.Empty;
    
    /// <summary>
    /// Non-nullable, so a missing key leaves default(DateTime).
    /// </summary>
    [JsonPropertyName("registratiedatum")]
    public DateTime Registratiedatum { get; set; }
    
    [JsonPropertyName("aard_relatie_weergave")]
    public string AardRelatieWeergave { get; set; } = string.Empty;
    
    [JsonPropertyName("titel")]
    public string Titel { get; set; } = string.Empty;
    
    [JsonPropertyName("beschrijving")]
    public string Beschrijving { get; set; } = string.Empty;
}
