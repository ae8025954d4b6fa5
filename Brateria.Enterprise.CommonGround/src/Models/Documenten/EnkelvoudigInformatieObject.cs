/*
 * Maps a JSON object of twenty-three snake_case keys declared here onto a ZgwResource subclass.
 * Most values are flat strings, dates and numbers, while Ondertekening and Integriteit are read as
 * nested objects from their own keys. Absent keys leave strings empty, non-nullable dates at
 * default(DateTime) and nullable values at null.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Documenten;

public class EnkelvoudigInformatieObject : ZgwResource
{
    /// <summary>
    /// Non-nullable with an empty default, unlike the nullable Identificatie on
    /// CreateEnkelvoudigInformatieObjectRequest.
    /// </summary>
    [JsonPropertyName("identificatie")]
    public string Identificatie { get; set; } = string.Empty;
    
    [JsonPropertyName("bronorganisatie")]
    public string Bronorganisatie { get; set; } = string.Empty;
    
    [JsonPropertyName("creatiedatum")]
    public DateTime Creatiedatum { get; set; }
    
    [JsonPropertyName("titel")]
    public string Titel { get; set; } = string.Empty;
    
    [JsonPropertyName("vertrouwelijkheidaanduiding")]
    public string Vertrouwelijkheidaanduiding { get; set; } = string.Empty;
    
    [JsonPropertyName("auteur")]
    public string Auteur { get; set; } = string.Empty;
    
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;
    
    [JsonPropertyName("formaat")]
    public string Formaat { get; set; } = string.Empty;
    
    [JsonPropertyName("taal")]
    public string Taal { get; set; } = string.Empty;
    
    /// <summary>
    /// A plain int, so a missing key gives 0.
    /// </summary>
    [JsonPropertyName("versie")]
    public int Versie { get; set; }
    
    [JsonPropertyName("begin_registratie")]
    public DateTime BeginRegistratie { get; set; }
    
    [JsonPropertyName("bestandsnaam")]
    public string Bestandsnaam { get; set; } = string.Empty;
    
    /// <summary>
    /// Holds whatever string the JSON carries under "inhoud"; no conversion is done here.
    /// </summary>
    [JsonPropertyName("inhoud")]
    public string Inhoud { get; set; } = string.Empty;
    
    /// <summary>
    /// Nullable long: null when the key is missing, so 0 means an explicit zero, and values above
    /// 2,147,483,647 still fit.
    /// </summary>
    [JsonPropertyName("bestandsomvang")]
    public long? Bestandsomvang { get; set; }
    
    [JsonPropertyName("link")]
    public string Link { get; set; } = string.Empty;
    
    [JsonPropertyName("beschrijving")]
    public string Beschrijving { get; set; } = string.Empty;
    
    [JsonPropertyName("ontvangstdatum")]
    public DateTime? Ontvangstdatum { get; set; }
    
    [JsonPropertyName("verzenddatum")]
    public DateTime? Verzenddatum { get; set; }
    
    /// <summary>
    /// Both nested objects are null when their keys are missing, so callers must check for null
    /// before reading their Datum or other members.
    /// </summary>
    [JsonPropertyName("ondertekening")]
    public Ondertekening? Ondertekening { get; set; }
    
    [JsonPropertyName("integriteit")]
    public Integriteit? Integriteit { get; set; }
    
    [JsonPropertyName("informatieobjecttype")]
    public string InformatieobjectType { get; set; } = string.Empty;
    
    /// <summary>
    /// Locked and Lock are read independently from two keys; nothing in this model ties one to the
    /// other.
    /// </summary>
    [JsonPropertyName("locked")]
    public bool Locked { get; set; }
    
    [JsonPropertyName("lock")]
    public string? Lock { get; set; }
}
