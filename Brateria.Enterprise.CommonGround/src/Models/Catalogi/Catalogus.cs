/*
 * Maps a JSON object onto a ZgwResource subclass for System.Text.Json, reading five text values
 * and three lists of strings from snake_case keys. Each key is tied to its property by
 * JsonPropertyName, so renaming a C# property does not change the wire format, but editing an
 * attribute string does.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Catalogi;

public class Catalogus : ZgwResource
{
    /// <summary>
    /// Every string here starts as string.Empty, so a key missing from the JSON leaves an empty
    /// string rather than null.
    /// </summary>
    [JsonPropertyName("domein")]
    public string Domein { get; set; } = string.Empty;
    
    [JsonPropertyName("rsin")]
    public string Rsin { get; set; } = string.Empty;
    
    [JsonPropertyName("contactpersoon_beheer_naam")]
    public string ContactpersoonBeheerNaam { get; set; } = string.Empty;
    
    [JsonPropertyName("contactpersoon_beheer_telefoonnummer")]
    public string ContactpersoonBeheerTelefoonnummer { get; set; } = string.Empty;
    
    [JsonPropertyName("contactpersoon_beheer_emailadres")]
    public string ContactpersoonBeheerEmailadres { get; set; } = string.Empty;
    
    /// <summary>
    /// The three lists start empty: a JSON array of three strings gives Count 3, and a missing key
    /// gives Count 0 instead of a null list.
    /// </summary>
    [JsonPropertyName("zaaktypen")]
    public List<string> Zaaktypen { get; set; } = new();
    
    [JsonPropertyName("besluittypen")]
    public List<string> Besluittypen { get; set; } = new();
    
    [JsonPropertyName("informatieobjecttypen")]
    public List<string> Informatieobjecttypen { get; set; } = new();
}
