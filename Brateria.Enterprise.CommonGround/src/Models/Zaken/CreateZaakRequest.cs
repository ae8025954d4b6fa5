using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Zaken;

/// <summary>
/// Request body for a new case.
/// </summary>
public class CreateZaakRequest
{
    [JsonPropertyName("bronorganisatie")]
    public string Bronorganisatie { get; set; } = string.Empty;
    
    [JsonPropertyName("omschrijving")]
    public string? Omschrijving { get; set; }
    
    [JsonPropertyName("zaaktype")]
    public string ZaakType { get; set; } = string.Empty;
    
    [JsonPropertyName("verantwoordelijke_organisatie")]
    public string VerantwoordelijkeOrganisatie { get; set; } = string.Empty;
    
    /// <summary>
    /// Not nullable, so an unset date is DateTime.MinValue and is serialized with its time part.
    /// </summary>
    [JsonPropertyName("startdatum")]
    public DateTime Startdatum { get; set; }
}
