/*
 * Request body whose properties serialize under the same snake_case keys that
 * EnkelvoudigInformatieObject reads, but without the ZgwResource base and with more of its values
 * left nullable. Whether an unset nullable property is written as JSON null or left out depends on
 * the serializer options used to send it.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Documenten;

public class CreateEnkelvoudigInformatieObjectRequest
{
    /// <summary>
    /// Nullable here, though non-nullable on EnkelvoudigInformatieObject, so a caller may leave it
    /// unset.
    /// </summary>
    [JsonPropertyName("identificatie")]
    public string? Identificatie { get; set; }
    
    [JsonPropertyName("bronorganisatie")]
    public string Bronorganisatie { get; set; } = string.Empty;
    
    /// <summary>
    /// Non-nullable, so with default serializer options an unassigned value is still written, as
    /// default(DateTime), rather than left out.
    /// </summary>
    [JsonPropertyName("creatiedatum")]
    public DateTime Creatiedatum { get; set; }
    
    [JsonPropertyName("titel")]
    public string Titel { get; set; } = string.Empty;
    
    /// <summary>
    /// Starts as the literal "openbaar", and Taal below as "nld", so these two keys carry those
    /// values unless a caller overrides them.
    /// </summary>
    [JsonPropertyName("vertrouwelijkheidaanduiding")]
    public string Vertrouwelijkheidaanduiding { get; set; } = "openbaar";
    
    [JsonPropertyName("auteur")]
    public string Auteur { get; set; } = string.Empty;
    
    [JsonPropertyName("formaat")]
    public string? Formaat { get; set; }
    
    [JsonPropertyName("taal")]
    public string Taal { get; set; } = "nld";
    
    [JsonPropertyName("bestandsnaam")]
    public string? Bestandsnaam { get; set; }
    
    [JsonPropertyName("inhoud")]
    public string? Inhoud { get; set; }
    
    [JsonPropertyName("beschrijving")]
    public string? Beschrijving { get; set; }
    
    [JsonPropertyName("ontvangstdatum")]
    public DateTime? Ontvangstdatum { get; set; }
    
    [JsonPropertyName("verzenddatum")]
    public DateTime? Verzenddatum { get; set; }
    
    /// <summary>
    /// Starts empty, so it is sent as an empty string unless assigned.
    /// </summary>
    [JsonPropertyName("informatieobjecttype")]
    public string InformatieobjectType { get; set; } = string.Empty;
}
