/*
 * Maps a large JSON object onto a ZgwResource subclass, mixing flat strings, required and optional
 * DateTimes, lists of strings, lists of nested objects, single nested objects and an untyped
 * value. Each property is bound to its snake_case key by JsonPropertyName. When a key is absent,
 * non-nullable strings stay empty, lists stay empty, non-nullable dates take default(DateTime),
 * and nullable members stay null. Callers can tell which values may be missing from the nullable
 * types alone.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Models.Zaken;

public class Zaak : ZgwResource
{
    [JsonPropertyName("identificatie")]
    public string Identificatie { get; set; } = string.Empty;
    
    [JsonPropertyName("bronorganisatie")]
    public string Bronorganisatie { get; set; } = string.Empty;
    
    [JsonPropertyName("omschrijving")]
    public string Omschrijving { get; set; } = string.Empty;
    
    [JsonPropertyName("toelichting")]
    public string Toelichting { get; set; } = string.Empty;
    
    [JsonPropertyName("zaaktype")]
    public string ZaakType { get; set; } = string.Empty;
    
    /// <summary>
    /// Registratiedatum and Startdatum are non-nullable, so a payload without them still yields
    /// default(DateTime) rather than an error.
    /// </summary>
    [JsonPropertyName("registratiedatum")]
    public DateTime Registratiedatum { get; set; }
    
    [JsonPropertyName("verantwoordelijke_organisatie")]
    public string VerantwoordelijkeOrganisatie { get; set; } = string.Empty;
    
    [JsonPropertyName("communicatiekanaal")]
    public string Communicatiekanaal { get; set; } = string.Empty;
    
    [JsonPropertyName("producten_of_diensten")]
    public List<string> ProductenOfDiensten { get; set; } = new();
    
    [JsonPropertyName("startdatum")]
    public DateTime Startdatum { get; set; }
    
    /// <summary>
    /// The four dates from here on are nullable and stay null when their keys are absent.
    /// </summary>
    [JsonPropertyName("einddatum")]
    public DateTime? Einddatum { get; set; }
    
    [JsonPropertyName("einddatum_gepland")]
    public DateTime? EinddatumGepland { get; set; }
    
    [JsonPropertyName("uiterlijke_einddatum_afdoening")]
    public DateTime? UiterlijkeEinddatumAfdoening { get; set; }
    
    [JsonPropertyName("publicatiedatum")]
    public DateTime? Publicatiedatum { get; set; }
    
    [JsonPropertyName("vertrouwelijkheidaanduiding")]
    public string Vertrouwelijkheidaanduiding { get; set; } = string.Empty;
    
    /// <summary>
    /// Betalingsindicatie and BetalingsindicatieWeergave come from two separate keys and are not
    /// derived from each other here.
    /// </summary>
    [JsonPropertyName("betalingsindicatie")]
    public string Betalingsindicatie { get; set; } = string.Empty;
    
    [JsonPropertyName("betalingsindicatie_weergave")]
    public string BetalingsindicatieWeergave { get; set; } = string.Empty;
    
    [JsonPropertyName("laatste_betaaldatum")]
    public DateTime? LaatsteBetaaldatum { get; set; }
    
    /// <summary>
    /// Typed as object, so System.Text.Json fills it with a JsonElement; readers must inspect that
    /// element themselves, and it is null when absent.
    /// </summary>
    [JsonPropertyName("zaakgeometrie")]
    public object? Zaakgeometrie { get; set; }
    
    /// <summary>
    /// Verlenging and Opschorting are nested objects that stay null when their keys are missing, so
    /// callers must check for null before reading their members.
    /// </summary>
    [JsonPropertyName("verlenging")]
    public Verlenging? Verlenging { get; set; }
    
    [JsonPropertyName("opschorting")]
    public Opschorting? Opschorting { get; set; }
    
    [JsonPropertyName("selectielijstklasse")]
    public string Selectielijstklasse { get; set; } = string.Empty;
    
    /// <summary>
    /// Hoofdzaak is a single nullable string, while Deelzaken below is a list that starts empty.
    /// </summary>
    [JsonPropertyName("hoofdzaak")]
    public string? Hoofdzaak { get; set; }
    
    [JsonPropertyName("deelzaken")]
    public List<string> Deelzaken { get; set; } = new();
    
    /// <summary>
    /// Unlike the string lists around it, this list holds nested objects, one per element of the
    /// JSON array.
    /// </summary>
    [JsonPropertyName("relevante_andere_zaken")]
    public List<RelevanteAndereZaak> RelevanteAndereZaken { get; set; } = new();
    
    [JsonPropertyName("eigenschappen")]
    public List<string> Eigenschappen { get; set; } = new();
    
    /// <summary>
    /// Nullable, so a missing key stays null rather than empty.
    /// </summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }
    
    [JsonPropertyName("rollen")]
    public List<string> Rollen { get; set; } = new();
    
    [JsonPropertyName("zaakinformatieobjecten")]
    public List<string> Zaakinformatieobjecten { get; set; } = new();
    
    [JsonPropertyName("zaakobjecten")]
    public List<string> Zaakobjecten { get; set; } = new();
    
    /// <summary>
    /// A list of nested objects that starts empty when the key is absent.
    /// </summary>
    [JsonPropertyName("kenmerken")]
    public List<Kenmerk> Kenmerken { get; set; } = new();
    
    /// <summary>
    /// Archiefnominatie is nullable, while Archiefstatus falls back to string.Empty, so the two
    /// report an absent key differently.
    /// </summary>
    [JsonPropertyName("archiefnominatie")]
    public string? Archiefnominatie { get; set; }
    
    [JsonPropertyName("archiefstatus")]
    public string Archiefstatus { get; set; } = string.Empty;
    
    [JsonPropertyName("archiefactiedatum")]
    public DateTime? Archiefactiedatum { get; set; }
    
    /// <summary>
    /// Nullable, so a missing key leaves null.
    /// </summary>
    [JsonPropertyName("resultaat")]
    public string? Resultaat { get; set; }
    
    [JsonPropertyName("opdrachtgevende_organisatie")]
    public string OpdrachtgevendeOrganisatie { get; set; } = string.Empty;
    
    [JsonPropertyName("startdatum_bewaartermijn")]
    public DateTime? StartdatumBewaartermijn { get; set; }
    
    /// <summary>
    /// Nested object that stays null when absent; Processobjectaard is a separate string key, not
    /// read from inside it.
    /// </summary>
    [JsonPropertyName("processobject")]
    public ProcessObject? Processobject { get; set; }
    
    [JsonPropertyName("processobjectaard")]
    public string Processobjectaard { get; set; } = string.Empty;
}
