using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// ZaakTypenRelatie model (Catalogi API).
/// </summary>
/// <remarks>
/// Schema description: Relaties van ZAAKTYPEn die uitgedrukt worden t.o.v. andere ZAAKTYPEn, met het oog op objectgegevens die worden gedeeld tussen de twee zaken in het kader van deze relatie.
/// </remarks>
public sealed class ZaakTypenRelatie
{
    /// <summary>
    /// Schema description: URL-referentie naar het ZAAKTYPE van deze ZAAKTYPERELATIE.
    /// </summary>
    [JsonPropertyName("zaaktype")]
    public string Zaaktype { get; set; } = default!;

    /// <summary>
    /// Null when the server omits it; the required Zaaktype URL above is the reference to rely on.
    /// </summary>
    [JsonPropertyName("zaaktypeIdentificatie")]
    /// <summary>
    /// Optional JSON property <c>zaaktypeIdentificatie</c> as defined by the upstream schema.
    /// </summary>
    public string? ZaaktypeIdentificatie { get; set; }

    /// <summary>
    /// Kept as a plain string, not an enum, so a relation kind this client does not know still
    /// deserializes.
    /// </summary>
    [JsonPropertyName("aardRelatie")]
    /// <summary>
    /// Optional JSON property <c>aardRelatie</c> as defined by the upstream schema.
    /// </summary>
    public string? AardRelatie { get; set; }

    /// <summary>
    /// Free-text explanation; may be null or empty.
    /// </summary>
    [JsonPropertyName("toelichting")]
    /// <summary>
    /// Optional JSON property <c>toelichting</c> as defined by the upstream schema.
    /// </summary>
    public string? Toelichting { get; set; }

    /// <summary>
    /// Receives any relation fields not mapped above, so round-tripping keeps them.
    /// </summary>
    [JsonExtensionData]
    /// <summary>
    /// Additional JSON properties not mapped to explicit members.
    /// </summary>
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}
