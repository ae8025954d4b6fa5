using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Catalogi;

/// <summary>
/// ZaakTypeInformatieObjectType (expanded) model (Catalogi API).
/// </summary>
/// <remarks>
/// Schema description: Relates a ZAAKTYPE to an INFORMATIEOBJECTTYPE that can be related to the ZAAKTYPE.
/// </remarks>
public sealed class ZaakTypeInformatieObjectTypeExpanded
{
    /// <summary>
    /// Schema description: URL-referentie naar dit object. Dit is de unieke identificatie en locatie van dit object.
    /// </summary>
    [JsonPropertyName("url")]
    public string Url { get; set; } = default!;

    /// <summary>
    /// Schema description: URL-referentie naar het ZAAKTYPE.
    /// </summary>
    [JsonPropertyName("zaaktype")]
    public string Zaaktype { get; set; } = default!;

    /// <summary>
    /// Nullable with no default, so a response that leaves this field out deserializes to null
    /// rather than failing; callers must check before use.
    /// </summary>
    [JsonPropertyName("zaaktypeIdentificatie")]
    /// <summary>
    /// Optional JSON property <c>zaaktypeIdentificatie</c> as defined by the upstream schema.
    /// </summary>
    public string? ZaaktypeIdentificatie { get; set; }

    /// <summary>
    /// The catalogue link may be absent from the payload; null here means the server did not send
    /// it, not an empty reference.
    /// </summary>
    [JsonPropertyName("catalogus")]
    /// <summary>
    /// Optional JSON property <c>catalogus</c> as defined by the upstream schema.
    /// </summary>
    public string? Catalogus { get; set; }

    /// <summary>
    /// Schema description: URL-referentie naar het INFORMATIEOBJECTTYPE.
    /// </summary>
    [JsonPropertyName("informatieobjecttype")]
    public string Informatieobjecttype { get; set; } = default!;

    /// <summary>
    /// Nullable long so that a missing sequence number stays distinguishable from zero.
    /// </summary>
    [JsonPropertyName("volgnummer")]
    /// <summary>
    /// Optional JSON property <c>volgnummer</c> as defined by the upstream schema.
    /// </summary>
    public long? Volgnummer { get; set; }

    /// <summary>
    /// Schema description: Aanduiding of het informatieobjecttype kan binnenkomen bij ...
    /// </summary>
    [JsonPropertyName("richting")]
    public string Richting { get; set; } = default!;

    /// <summary>
    /// Schema description: URL-referentie naar het STATUSTYPE.
    /// </summary>
    [JsonPropertyName("statustype")]
    public string? Statustype { get; set; }

    /// <summary>
    /// Schema description: Embedded resources.
    /// </summary>
    [JsonPropertyName("_expand")]
    public ZaakTypeInformatieObjectTypeEmbedded Expand { get; set; } = default!;

    /// <summary>
    /// System.Text.Json collects every unmapped property of the response here, so fields the schema
    /// adds later survive a read and are written back on serialization.
    /// </summary>
    [JsonExtensionData]
    /// <summary>
    /// Additional JSON properties not mapped to explicit members.
    /// </summary>
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}
