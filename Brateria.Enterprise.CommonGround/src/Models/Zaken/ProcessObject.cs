using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Zaken;

/// <summary>
/// The object whose date starts the case's retention period.
/// </summary>
public class ProcessObject
{
    /// <summary>
    /// All four values default to empty strings, so none is null unless set so.
    /// </summary>
    [JsonPropertyName("datumkenmerk")]
    public string Datumkenmerk { get; set; } = string.Empty;
    
    [JsonPropertyName("identificatie")]
    public string Identificatie { get; set; } = string.Empty;
    
    [JsonPropertyName("objecttype")]
    public string Objecttype { get; set; } = string.Empty;
    
    [JsonPropertyName("registratie")]
    public string Registratie { get; set; } = string.Empty;
}
