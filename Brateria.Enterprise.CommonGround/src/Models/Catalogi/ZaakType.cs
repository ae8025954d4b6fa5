/*
 * Describes the JSON shape of a ZaakType resource for System.Text.Json. Each property is bound to
 * a snake_case key by JsonPropertyName, so the attribute string, not the C# name, decides the wire
 * name. Strings, lists and the nested ReferentieProces start non-null, so a key left out of the
 * payload keeps that default. Only the properties declared nullable stay null when their key is
 * absent.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Catalogi;

public class ZaakType : ZgwResource
{
    [JsonPropertyName("identificatie")]
    public string Identificatie { get; set; } = string.Empty;
    
    [JsonPropertyName("omschrijving")]
    public string Omschrijving { get; set; } = string.Empty;
    
    [JsonPropertyName("omschrijving_generiek")]
    public string OmschrijvingGeneriek { get; set; } = string.Empty;
    
    [JsonPropertyName("vertrouwelijkheidaanduiding")]
    public string Vertrouwelijkheidaanduiding { get; set; } = string.Empty;
    
    [JsonPropertyName("doel")]
    public string Doel { get; set; } = string.Empty;
    
    [JsonPropertyName("aanleiding")]
    public string Aanleiding { get; set; } = string.Empty;
    
    [JsonPropertyName("toelichting")]
    public string Toelichting { get; set; } = string.Empty;
    
    [JsonPropertyName("indicatie_intern_of_extern")]
    public string IndicatieInternOfExtern { get; set; } = string.Empty;
    
    [JsonPropertyName("handeling_initiator")]
    public string HandelingInitiator { get; set; } = string.Empty;
    
    [JsonPropertyName("onderwerp")]
    public string Onderwerp { get; set; } = string.Empty;
    
    [JsonPropertyName("handeling_behandelaar")]
    public string HandelingBehandelaar { get; set; } = string.Empty;
    
    /// <summary>
    /// Held as plain text, so the payload's value is kept unparsed; callers must parse it
    /// themselves before doing any time arithmetic.
    /// </summary>
    [JsonPropertyName("doorlooptijd")]
    public string Doorlooptijd { get; set; } = string.Empty;
    
    /// <summary>
    /// Nullable, so an absent or null key gives null, unlike the empty-string defaults of the other
    /// text fields.
    /// </summary>
    [JsonPropertyName("servicenorm")]
    public string? Servicenorm { get; set; }
    
    [JsonPropertyName("opschorting_en_aanhouding_mogelijk")]
    public bool OpschortingEnAanhoudingMogelijk { get; set; }
    
    [JsonPropertyName("verlenging_mogelijk")]
    public bool VerlengingMogelijk { get; set; }
    
    [JsonPropertyName("verlengingstermijn")]
    public string? Verlengingstermijn { get; set; }
    
    /// <summary>
    /// Starts empty, so an omitted array gives an empty list. An explicit JSON null still sets it
    /// to null.
    /// </summary>
    [JsonPropertyName("trefwoorden")]
    public List<string> Trefwoorden { get; set; } = new();
    
    [JsonPropertyName("publicatie_indicatie")]
    public bool PublicatieIndicatie { get; set; }
    
    [JsonPropertyName("publicatietekst")]
    public string Publicatietekst { get; set; } = string.Empty;
    
    /// <summary>
    /// Non-nullable DateTime: a missing key leaves DateTime.MinValue, which cannot be told apart
    /// from a real date, and an explicit null throws a JsonException.
    /// </summary>
    [JsonPropertyName("begin_geldigheid")]
    public DateTime BeginGeldigheid { get; set; }
    
    /// <summary>
    /// Nullable, so a missing end date is null rather than a sentinel date.
    /// </summary>
    [JsonPropertyName("einde_geldigheid")]
    public DateTime? EindeGeldigheid { get; set; }
    
    [JsonPropertyName("versiedatum")]
    public DateTime Versiedatum { get; set; }
    
    [JsonPropertyName("verantwoordingsrelatie")]
    public List<string> Verantwoordingsrelatie { get; set; } = new();
    
    [JsonPropertyName("producten_of_diensten")]
    public List<string> ProductenOfDiensten { get; set; } = new();
    
    /// <summary>
    /// The key is taken from the attribute string, so renaming this property leaves the wire name
    /// unchanged.
    /// </summary>
    [JsonPropertyName("selectielijst_procestype")]
    public string SelectielijstProcesstype { get; set; } = string.Empty;
    
    /// <summary>
    /// Starts as a new instance, so reading its members needs no null check when the key is absent.
    /// </summary>
    [JsonPropertyName("referentieproces")]
    public ReferentieProces Referentieproces { get; set; } = new();
    
    /// <summary>
    /// Like the other bool properties, this is false when its key is absent.
    /// </summary>
    [JsonPropertyName("concept")]
    public bool Concept { get; set; }
    
    [JsonPropertyName("catalogus")]
    public string Catalogus { get; set; } = string.Empty;
    
    /// <summary>
    /// Entries are kept as opaque strings; nothing here resolves or checks them.
    /// </summary>
    [JsonPropertyName("statustypen")]
    public List<string> Statustypen { get; set; } = new();
    
    [JsonPropertyName("resultaattypen")]
    public List<string> Resultaattypen { get; set; } = new();
    
    [JsonPropertyName("eigenschappen")]
    public List<string> Eigenschappen { get; set; } = new();
    
    [JsonPropertyName("informatieobjecttypen")]
    public List<string> Informatieobjecttypen { get; set; } = new();
    
    [JsonPropertyName("roltypen")]
    public List<string> Roltypen { get; set; } = new();
    
    [JsonPropertyName("besluittypen")]
    public List<string> Besluittypen { get; set; } = new();
}
