/*
 * Defines the JSON shapes of the Zaken API: cases and the records attached to them (properties,
 * document and object relations, roles, statuses, results), the bodies sent to create or update
 * them, and the query filters for listing. Each record has a read type with Url, Uuid and a
 * catch-all for unmapped JSON, a sealed Expanded subtype that adds the raw _expand object, and an
 * Input type without Url or Uuid. Cases, case properties, document relations, object relations and
 * results also have a Patched input with no members of its own. Roles and statuses have none, and
 * their input types are sealed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Zaken;

/// <summary>
/// Case as the Zaken API returns it after a create or update. Fields not mapped here are kept in
/// AdditionalProperties.
/// </summary>
public class Zaak
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }
    [JsonPropertyName("uuid")]
    public string? Uuid { get; set; }
    [JsonPropertyName("identificatie")]
    public string? Identificatie { get; set; }
    [JsonPropertyName("bronorganisatie")]
    public string? Bronorganisatie { get; set; }
    [JsonPropertyName("omschrijving")]
    public string? Omschrijving { get; set; }
    [JsonPropertyName("toelichting")]
    public string? Toelichting { get; set; }
    [JsonPropertyName("zaaktype")]
    public string? Zaaktype { get; set; }
    /// <summary>
    /// Registratiedatum, Startdatum, EinddatumGepland and Einddatum are DateOnly, so the JSON must
    /// carry a bare date. A value with a time part fails to deserialize rather than being cut
    /// short.
    /// </summary>
    [JsonPropertyName("registratiedatum")]
    public DateOnly? Registratiedatum { get; set; }
    [JsonPropertyName("verantwoordelijkeOrganisatie")]
    public string? VerantwoordelijkeOrganisatie { get; set; }
    [JsonPropertyName("startdatum")]
    public DateOnly? Startdatum { get; set; }
    [JsonPropertyName("einddatumGepland")]
    public DateOnly? EinddatumGepland { get; set; }
    [JsonPropertyName("einddatum")]
    public DateOnly? Einddatum { get; set; }
    [JsonPropertyName("vertrouwelijkheidaanduiding")]
    public string? Vertrouwelijkheidaanduiding { get; set; }
    /// <summary>URL of the current status, set by the API when a status is created.</summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }
    [JsonPropertyName("resultaat")]
    public string? Resultaat { get; set; }
    /// <summary>
    /// Unmapped JSON properties are collected here on read and written back when the object is
    /// serialized again, so a case keeps fields this model does not name.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// Case as read or listed, with the relations the expand query parameter asked for as raw JSON.
/// </summary>
public sealed class ZaakExpanded : Zaak
{
    /// <summary>
    /// The expanded relations stay raw JSON and are read from this object by name. Expand is null
    /// when the response carries no _expand property.
    /// </summary>
    [JsonPropertyName("_expand")]
    public JsonObject? Expand { get; set; }
}

/// <summary>
/// Create and full-update body of a case; the API sets Url, Uuid, Status and Resultaat.
/// </summary>
public class ZaakInput
{
    /// <summary>
    /// Holds only fields the client sets. With no extension data, any JSON property not named here
    /// cannot be sent through this type.
    /// </summary>
    [JsonPropertyName("identificatie")]
    public string? Identificatie { get; set; }
    [JsonPropertyName("bronorganisatie")]
    public string? Bronorganisatie { get; set; }
    [JsonPropertyName("omschrijving")]
    public string? Omschrijving { get; set; }
    [JsonPropertyName("toelichting")]
    public string? Toelichting { get; set; }
    [JsonPropertyName("zaaktype")]
    public string? Zaaktype { get; set; }
    [JsonPropertyName("registratiedatum")]
    public DateOnly? Registratiedatum { get; set; }
    [JsonPropertyName("verantwoordelijkeOrganisatie")]
    public string? VerantwoordelijkeOrganisatie { get; set; }
    [JsonPropertyName("startdatum")]
    public DateOnly? Startdatum { get; set; }
    [JsonPropertyName("einddatumGepland")]
    public DateOnly? EinddatumGepland { get; set; }
    [JsonPropertyName("einddatum")]
    public DateOnly? Einddatum { get; set; }
    [JsonPropertyName("vertrouwelijkheidaanduiding")]
    public string? Vertrouwelijkheidaanduiding { get; set; }
}

/// <summary>
/// Fields a partial update may name through ZgwPatch; only the fields set there are sent.
/// </summary>
public sealed class PatchedZaakInput : ZaakInput;

public sealed class ZaakListQuery
{
    [ZgwQuery("identificatie")]
    public string? Identificatie { get; set; }
    [ZgwQuery("bronorganisatie")]
    public string? Bronorganisatie { get; set; }
    [ZgwQuery("zaaktype")]
    public string? Zaaktype { get; set; }
    [ZgwQuery("expand")]
    public string? Expand { get; set; }
    [ZgwQuery("page")]
    public long? Page { get; set; }
}

/// <summary>
/// Search criteria of POST /zaken/_zoek; a null field does not filter.
/// </summary>
public sealed class ZaakZoekInput
{
    /// <summary>
    /// These members form the JSON body of the search, named by JsonPropertyName rather than
    /// ZgwQuery. UuidIn takes a whole list of case UUIDs in one criterion.
    /// </summary>
    [JsonPropertyName("zaakgeometrie")]
    public GeoWithinInput? Zaakgeometrie { get; set; }
    [JsonPropertyName("uuid__in")]
    public List<string>? UuidIn { get; set; }
    [JsonPropertyName("identificatie")]
    public string? Identificatie { get; set; }
    [JsonPropertyName("bronorganisatie")]
    public string? Bronorganisatie { get; set; }
    [JsonPropertyName("zaaktype")]
    public string? Zaaktype { get; set; }
}

/// <summary>
/// The search criteria travel in ZaakZoekInput. This class carries only the page of the search
/// results as a query parameter.
/// </summary>
public sealed class ZaakZoekQuery
{
    [ZgwQuery("page")]
    public long? Page { get; set; }
}

/// <summary>
/// A value set on a case for one property defined by its case type. Naam exists in this read model
/// only, because ZaakEigenschapInput has no such member.
/// </summary>
public class ZaakEigenschap
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }
    [JsonPropertyName("uuid")]
    public string? Uuid { get; set; }
    [JsonPropertyName("zaak")]
    public string? Zaak { get; set; }
    /// <summary>URL of the EIGENSCHAP of the case type.</summary>
    [JsonPropertyName("eigenschap")]
    public string? Eigenschap { get; set; }
    [JsonPropertyName("naam")]
    public string? Naam { get; set; }
    /// <summary>
    /// Waarde is a string whatever the property's own format, so numbers and dates travel as text.
    /// </summary>
    [JsonPropertyName("waarde")]
    public string? Waarde { get; set; }
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

public sealed class ZaakEigenschapExpanded : ZaakEigenschap
{
    [JsonPropertyName("_expand")]
    public JsonObject? Expand { get; set; }
}

/// <summary>
/// Create body with the case URL, the property URL and the value. Url, Uuid and Naam are absent.
/// </summary>
public class ZaakEigenschapInput
{
    [JsonPropertyName("zaak")]
    public string? Zaak { get; set; }
    [JsonPropertyName("eigenschap")]
    public string? Eigenschap { get; set; }
    [JsonPropertyName("waarde")]
    public string? Waarde { get; set; }
}

/// <summary>
/// Adds no members, so it serializes with the same three fields as ZaakEigenschapInput.
/// </summary>
public sealed class PatchedZaakEigenschapInput : ZaakEigenschapInput;

/// <summary>
/// Relation between a case and a document of the Documenten API.
/// </summary>
public class ZaakInformatieObject
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }
    [JsonPropertyName("uuid")]
    public string? Uuid { get; set; }
    [JsonPropertyName("informatieobject")]
    public string? Informatieobject { get; set; }
    [JsonPropertyName("zaak")]
    public string? Zaak { get; set; }
    /// <summary>
    /// AardRelatieWeergave and Registratiedatum appear only in the read model, not in
    /// ZaakInformatieObjectInput, so they can be read but not sent.
    /// </summary>
    [JsonPropertyName("aardRelatieWeergave")]
    public string? AardRelatieWeergave { get; set; }
    [JsonPropertyName("titel")]
    public string? Titel { get; set; }
    [JsonPropertyName("beschrijving")]
    public string? Beschrijving { get; set; }
    /// <summary>
    /// Unlike the case dates, this registration date is a DateTimeOffset, so it keeps both the time
    /// and the offset.
    /// </summary>
    [JsonPropertyName("registratiedatum")]
    public DateTimeOffset? Registratiedatum { get; set; }
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// Sealed leaf that adds the raw _expand object. All other fields and the extension data come from
/// ZaakInformatieObject.
/// </summary>
public sealed class ZaakInformatieObjectExpanded : ZaakInformatieObject
{
    [JsonPropertyName("_expand")]
    public JsonObject? Expand { get; set; }
}

public class ZaakInformatieObjectInput
{
    [JsonPropertyName("informatieobject")]
    public string? Informatieobject { get; set; }
    [JsonPropertyName("zaak")]
    public string? Zaak { get; set; }
    [JsonPropertyName("titel")]
    public string? Titel { get; set; }
    [JsonPropertyName("beschrijving")]
    public string? Beschrijving { get; set; }
}

public sealed class PatchedZaakInformatieObjectInput : ZaakInformatieObjectInput;

/// <summary>
/// Filters the relations by case and by document. Unlike every other list query in this file, it
/// has no Page member.
/// </summary>
public sealed class ZaakinformatieobjectListQuery
{
    [ZgwQuery("zaak")]
    public string? Zaak { get; set; }
    [ZgwQuery("informatieobject")]
    public string? Informatieobject { get; set; }
}

/// <summary>
/// Relation between a case and an object (an address, a building, an object of the Objecten API).
/// </summary>
public class ZaakObject
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }
    [JsonPropertyName("uuid")]
    public string? Uuid { get; set; }
    [JsonPropertyName("zaak")]
    public string? Zaak { get; set; }
    [JsonPropertyName("object")]
    public string? Object { get; set; }
    [JsonPropertyName("objectType")]
    public string? ObjectType { get; set; }
    [JsonPropertyName("objectTypeOverige")]
    public string? ObjectTypeOverige { get; set; }
    [JsonPropertyName("relatieomschrijving")]
    public string? Relatieomschrijving { get; set; }
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

public sealed class ZaakObjectExpanded : ZaakObject
{
    [JsonPropertyName("_expand")]
    public JsonObject? Expand { get; set; }
}

/// <summary>
/// Holds the read fields of ZaakObject minus Url and Uuid. PatchedZaakObjectInput derives from it
/// without adding anything.
/// </summary>
public class ZaakObjectInput
{
    [JsonPropertyName("zaak")]
    public string? Zaak { get; set; }
    [JsonPropertyName("object")]
    public string? Object { get; set; }
    [JsonPropertyName("objectType")]
    public string? ObjectType { get; set; }
    [JsonPropertyName("objectTypeOverige")]
    public string? ObjectTypeOverige { get; set; }
    [JsonPropertyName("relatieomschrijving")]
    public string? Relatieomschrijving { get; set; }
}

public sealed class PatchedZaakObjectInput : ZaakObjectInput;

public sealed class ZaakobjectListQuery
{
    [ZgwQuery("zaak")]
    public string? Zaak { get; set; }
    [ZgwQuery("object")]
    public string? Object { get; set; }
    [ZgwQuery("objectType")]
    public string? ObjectType { get; set; }
    [ZgwQuery("page")]
    public long? Page { get; set; }
}

/// <summary>
/// Role of a party (betrokkene) in a case.
/// </summary>
public class Rol
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }
    [JsonPropertyName("uuid")]
    public string? Uuid { get; set; }
    [JsonPropertyName("zaak")]
    public string? Zaak { get; set; }
    [JsonPropertyName("betrokkene")]
    public string? Betrokkene { get; set; }
    [JsonPropertyName("betrokkeneType")]
    public string? BetrokkeneType { get; set; }
    [JsonPropertyName("roltype")]
    public string? Roltype { get; set; }
    /// <summary>
    /// Omschrijving, OmschrijvingGeneriek and Registratiedatum are in the read model only. RolInput
    /// has no such members, so they cannot be set through it.
    /// </summary>
    [JsonPropertyName("omschrijving")]
    public string? Omschrijving { get; set; }
    [JsonPropertyName("omschrijvingGeneriek")]
    public string? OmschrijvingGeneriek { get; set; }
    [JsonPropertyName("roltoelichting")]
    public string? Roltoelichting { get; set; }
    [JsonPropertyName("registratiedatum")]
    public DateTimeOffset? Registratiedatum { get; set; }
    /// <summary>
    /// The read side and the input side use different types, ContactPersoonRol and
    /// ContactPersoonRolInput, under the same JSON name contactpersoonRol.
    /// </summary>
    [JsonPropertyName("contactpersoonRol")]
    public ContactPersoonRol? ContactpersoonRol { get; set; }
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

public sealed class RolExpanded : Rol
{
    [JsonPropertyName("_expand")]
    public JsonObject? Expand { get; set; }
}

/// <summary>
/// Sealed, and unlike most inputs in this file it has no Patched subtype.
/// </summary>
public sealed class RolInput
{
    [JsonPropertyName("zaak")]
    public string? Zaak { get; set; }
    [JsonPropertyName("betrokkene")]
    public string? Betrokkene { get; set; }
    [JsonPropertyName("betrokkeneType")]
    public string? BetrokkeneType { get; set; }
    [JsonPropertyName("roltype")]
    public string? Roltype { get; set; }
    [JsonPropertyName("roltoelichting")]
    public string? Roltoelichting { get; set; }
    [JsonPropertyName("contactpersoonRol")]
    public ContactPersoonRolInput? ContactpersoonRol { get; set; }
}

public sealed class RolListQuery
{
    [ZgwQuery("zaak")]
    public string? Zaak { get; set; }
    [ZgwQuery("betrokkene")]
    public string? Betrokkene { get; set; }
    [ZgwQuery("betrokkeneType")]
    public string? BetrokkeneType { get; set; }
    [ZgwQuery("roltype")]
    public string? Roltype { get; set; }
    [ZgwQuery("page")]
    public long? Page { get; set; }
}

/// <summary>
/// A status of a case, as the create call returns it.
/// </summary>
public class StatusRequestbody
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }
    [JsonPropertyName("uuid")]
    public string? Uuid { get; set; }
    [JsonPropertyName("zaak")]
    public string? Zaak { get; set; }
    [JsonPropertyName("statustype")]
    public string? Statustype { get; set; }
    /// <summary>
    /// DatumStatusGezet is a DateTimeOffset and keeps the offset the JSON carries. StatusInput uses
    /// the same type, so the offset is sent back unchanged.
    /// </summary>
    [JsonPropertyName("datumStatusGezet")]
    public DateTimeOffset? DatumStatusGezet { get; set; }
    [JsonPropertyName("statustoelichting")]
    public string? Statustoelichting { get; set; }
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// Sealed leaf that adds the raw _expand object to the status fields it inherits from
/// StatusRequestbody.
/// </summary>
public sealed class StatusExpanded : StatusRequestbody
{
    [JsonPropertyName("_expand")]
    public JsonObject? Expand { get; set; }
}

/// <summary>
/// Sealed and without a Patched subtype, like RolInput. It carries every field of StatusRequestbody
/// except Url and Uuid.
/// </summary>
public sealed class StatusInput
{
    [JsonPropertyName("zaak")]
    public string? Zaak { get; set; }
    [JsonPropertyName("statustype")]
    public string? Statustype { get; set; }
    [JsonPropertyName("datumStatusGezet")]
    public DateTimeOffset? DatumStatusGezet { get; set; }
    [JsonPropertyName("statustoelichting")]
    public string? Statustoelichting { get; set; }
}

public sealed class StatusListQuery
{
    [ZgwQuery("zaak")]
    public string? Zaak { get; set; }
    [ZgwQuery("statustype")]
    public string? Statustype { get; set; }
    [ZgwQuery("page")]
    public long? Page { get; set; }
}

/// <summary>
/// Outcome of a case.
/// </summary>
public class Resultaat
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }
    [JsonPropertyName("uuid")]
    public string? Uuid { get; set; }
    [JsonPropertyName("zaak")]
    public string? Zaak { get; set; }
    [JsonPropertyName("resultaattype")]
    public string? Resultaattype { get; set; }
    [JsonPropertyName("toelichting")]
    public string? Toelichting { get; set; }
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

public sealed class ResultaatExpanded : Resultaat
{
    [JsonPropertyName("_expand")]
    public JsonObject? Expand { get; set; }
}

/// <summary>
/// Carries every field of Resultaat except Url and Uuid. PatchedResultaatInput derives from it
/// without adding members.
/// </summary>
public class ResultaatInput
{
    [JsonPropertyName("zaak")]
    public string? Zaak { get; set; }
    [JsonPropertyName("resultaattype")]
    public string? Resultaattype { get; set; }
    [JsonPropertyName("toelichting")]
    public string? Toelichting { get; set; }
}

public sealed class PatchedResultaatInput : ResultaatInput;

/// <summary>
/// Each member names its query parameter through ZgwQuery. All members are nullable, so a default
/// instance holds no filter value.
/// </summary>
public sealed class ResultaatListQuery
{
    [ZgwQuery("zaak")]
    public string? Zaak { get; set; }
    [ZgwQuery("resultaattype")]
    public string? Resultaattype { get; set; }
    [ZgwQuery("page")]
    public long? Page { get; set; }
}
