/*
 * Maps a JSON object onto a ZgwResource subclass with three strings, a required and an optional
 * DateTime, and a bool flag.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Catalogi;

public class InformatieObjectType : ZgwResource
{
    [JsonPropertyName("catalogus")]
    public string Catalogus { get; set; } = string.Empty;
    
    [JsonPropertyName("omschrijving")]
    public string Omschrijving { get; set; } = string.Empty;
    
    [JsonPropertyName("vertrouwelijkheidaanduiding")]
    public string Vertrouwelijkheidaanduiding { get; set; } = string.Empty;
    
    /// <summary>
    /// BeginGeldigheid is a non-nullable DateTime, so a missing key leaves default(DateTime), while
    /// EindeGeldigheid stays null when absent, which lets callers tell an unset value from a set
    /// one.
    /// </summary>
    [JsonPropertyName("begin_geldigheid")]
    public DateTime BeginGeldigheid { get; set; }
    
    [JsonPropertyName("einde_geldigheid")]
    public DateTime? EindeGeldigheid { get; set; }
    
    /// <summary>
    /// A missing key leaves Concept false.
    /// </summary>
    [JsonPropertyName("concept")]
    public bool Concept { get; set; }
}
