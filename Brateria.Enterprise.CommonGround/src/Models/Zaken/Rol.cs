/*
 * Maps a JSON object onto a ZgwResource subclass with text fields, a registration DateTime, an
 * untyped nested value and a list of strings. Absent keys leave strings empty, the date at
 * default(DateTime) and the list empty.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Zaken;

public class Rol : ZgwResource
{
    /// <summary>
    /// Betrokkene is the only nullable string here: it stays null when absent, while Zaak and the
    /// rest start as string.Empty.
    /// </summary>
    [JsonPropertyName("betrokkene")]
    public string? Betrokkene { get; set; }
    
    [JsonPropertyName("zaak")]
    public string Zaak { get; set; } = string.Empty;
    
    [JsonPropertyName("betrokkene_type")]
    public string BetrokkeneType { get; set; } = string.Empty;
    
    [JsonPropertyName("roltype")]
    public string RolType { get; set; } = string.Empty;
    
    [JsonPropertyName("omschrijving")]
    public string Omschrijving { get; set; } = string.Empty;
    
    [JsonPropertyName("omschrijving_generiek")]
    public string OmschrijvingGeneriek { get; set; } = string.Empty;
    
    [JsonPropertyName("roltoelichting")]
    public string Roltoelichting { get; set; } = string.Empty;
    
    [JsonPropertyName("registratiedatum")]
    public DateTime Registratiedatum { get; set; }
    
    [JsonPropertyName("indicatie_machtiging")]
    public string IndicatieMachtiging { get; set; } = string.Empty;
    
    /// <summary>
    /// Typed as object, so System.Text.Json fills it with a JsonElement rather than a typed model;
    /// readers must inspect that element themselves, and it is null when the key is absent.
    /// </summary>
    [JsonPropertyName("betrokkeneidentificatie")]
    public object? Betrokkeneidentificatie { get; set; }
    
    /// <summary>
    /// Starts empty, so a missing key gives Count 0.
    /// </summary>
    [JsonPropertyName("statussen")]
    public List<string> Statussen { get; set; } = new();
}
