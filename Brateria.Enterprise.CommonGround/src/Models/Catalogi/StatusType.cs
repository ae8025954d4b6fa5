/*
 * Maps a JSON object onto a ZgwResource subclass with four strings, an integer, two flags, an
 * optional string and a list of strings. A key absent from the JSON keeps each property's starting
 * value.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Catalogi;

public class StatusType : ZgwResource
{
    [JsonPropertyName("zaaktype")]
    public string ZaakType { get; set; } = string.Empty;
    
    [JsonPropertyName("omschrijving")]
    public string Omschrijving { get; set; } = string.Empty;
    
    [JsonPropertyName("omschrijving_generiek")]
    public string OmschrijvingGeneriek { get; set; } = string.Empty;
    
    [JsonPropertyName("statustekst")]
    public string Statustekst { get; set; } = string.Empty;
    
    /// <summary>
    /// Volgnummer is a plain int, so {"volgnummer": 2} gives 2, and a missing key gives 0, which
    /// cannot be told apart from an explicit 0.
    /// </summary>
    [JsonPropertyName("volgnummer")]
    public int Volgnummer { get; set; }
    
    /// <summary>
    /// Both flags are false unless the JSON sets them.
    /// </summary>
    [JsonPropertyName("is_eindstatus")]
    public bool IsEindstatus { get; set; }
    
    [JsonPropertyName("informeren")]
    public bool Informeren { get; set; }
    
    /// <summary>
    /// Doorlooptijd is the only nullable string here: it stays null when absent, while the other
    /// strings fall back to string.Empty.
    /// </summary>
    [JsonPropertyName("doorlooptijd")]
    public string? Doorlooptijd { get; set; }
    
    [JsonPropertyName("checklistitemstatustype_set")]
    public List<string> ChecklistitemstatustypeSet { get; set; } = new();
}
