/*
 * Declares the System.Text.Json shapes for documents and the records around them: file parts,
 * audit entries, postal addresses, terms of use, links to other objects, signatures and checksums.
 * JsonPropertyName maps each property to its JSON member name. Every property is nullable, so a
 * member missing from the JSON leaves its property null. Most response shapes end with a
 * JsonExtensionData dictionary that keeps JSON members with no matching property, while the
 * RequestInput shapes have no such dictionary and carry only their declared fields. Subclasses
 * extend a base shape: the read shapes add _expand, the update body adds lock, and the Patched
 * types add nothing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Documenten;

/// <summary>
/// One audit-log entry, made of application and user IDs with their display forms, an action, the
/// affected resource and its URL, a creation timestamp and a Wijzigingen object.
/// </summary>
public sealed class AuditTrail
{
    [JsonPropertyName("uuid")]
    public string? Uuid { get; set; }

    [JsonPropertyName("bron")]
    public string? Bron { get; set; }

    [JsonPropertyName("applicatieId")]
    public string? ApplicatieId { get; set; }

    [JsonPropertyName("applicatieWeergave")]
    public string? ApplicatieWeergave { get; set; }

    [JsonPropertyName("gebruikersId")]
    public string? GebruikersId { get; set; }

    [JsonPropertyName("gebruikersWeergave")]
    public string? GebruikersWeergave { get; set; }

    [JsonPropertyName("actie")]
    public string? Actie { get; set; }

    [JsonPropertyName("actieWeergave")]
    public string? ActieWeergave { get; set; }

    /// <summary>
    /// Resultaat is a long, so a JSON number with a fraction, or one beyond the 64-bit range, fails
    /// to deserialize into it.
    /// </summary>
    [JsonPropertyName("resultaat")]
    public long? Resultaat { get; set; }

    [JsonPropertyName("hoofdObject")]
    public string? HoofdObject { get; set; }

    [JsonPropertyName("resource")]
    public string? Resource { get; set; }

    [JsonPropertyName("resourceUrl")]
    public string? ResourceUrl { get; set; }

    [JsonPropertyName("toelichting")]
    public string? Toelichting { get; set; }

    [JsonPropertyName("resourceWeergave")]
    public string? ResourceWeergave { get; set; }

    [JsonPropertyName("aanmaakdatum")]
    public DateTimeOffset? Aanmaakdatum { get; set; }

    [JsonPropertyName("wijzigingen")]
    public Wijzigingen? Wijzigingen { get; set; }

    /// <summary>
    /// Collects every JSON member that matches no property above and writes those members back on
    /// serialization, so a read-modify-write round trip keeps fields this class does not declare.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// One entry of a document's Bestandsdelen list: part URL, sequence number, size, completion flag
/// and a lock string. It has no content member; BestandsDeelResponse carries the same fields plus
/// Inhoud.
/// </summary>
public sealed class BestandsDeel
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("volgnummer")]
    public long? Volgnummer { get; set; }

    [JsonPropertyName("omvang")]
    public long? Omvang { get; set; }

    [JsonPropertyName("voltooid")]
    public bool? Voltooid { get; set; }

    [JsonPropertyName("lock")]
    public string? Lock { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// Same members as BestandsDeel in another order, plus Inhoud as a string. Declaration order only
/// sets the order of members on write and does not affect which members are read.
/// </summary>
public sealed class BestandsDeelResponse
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("lock")]
    public string? Lock { get; set; }

    [JsonPropertyName("omvang")]
    public long? Omvang { get; set; }

    [JsonPropertyName("inhoud")]
    public string? Inhoud { get; set; }

    [JsonPropertyName("voltooid")]
    public bool? Voltooid { get; set; }

    [JsonPropertyName("volgnummer")]
    public long? Volgnummer { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// Domestic address of a dispatch: street name, house number with letter and addition, postcode and
/// town. Huisnummer is a long, while the letter and the addition are strings.
/// </summary>
public sealed class BinnenlandsCorrespondentieadresVerzending
{
    [JsonPropertyName("huisletter")]
    public string? Huisletter { get; set; }

    [JsonPropertyName("huisnummer")]
    public long? Huisnummer { get; set; }

    [JsonPropertyName("huisnummerToevoeging")]
    public string? HuisnummerToevoeging { get; set; }

    [JsonPropertyName("naamOpenbareRuimte")]
    public string? NaamOpenbareRuimte { get; set; }

    [JsonPropertyName("postcode")]
    public string? Postcode { get; set; }

    [JsonPropertyName("woonplaatsnaam")]
    public string? Woonplaatsnaam { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// Write-side twin of the class above, with the same six members and no extension dictionary, so
/// serializing it emits only these.
/// </summary>
public sealed class BinnenlandsCorrespondentieadresVerzendingRequestInput
{
    [JsonPropertyName("huisletter")]
    public string? Huisletter { get; set; }

    [JsonPropertyName("huisnummer")]
    public long? Huisnummer { get; set; }

    [JsonPropertyName("huisnummerToevoeging")]
    public string? HuisnummerToevoeging { get; set; }

    [JsonPropertyName("naamOpenbareRuimte")]
    public string? NaamOpenbareRuimte { get; set; }

    [JsonPropertyName("postcode")]
    public string? Postcode { get; set; }

    [JsonPropertyName("woonplaatsnaam")]
    public string? Woonplaatsnaam { get; set; }
}

/// <summary>
/// Foreign address given as up to three free-text lines plus the value in LandPostadres.
/// </summary>
public sealed class BuitenlandsCorrespondentieadresVerzending
{
    [JsonPropertyName("adresBuitenland1")]
    public string? AdresBuitenland1 { get; set; }

    [JsonPropertyName("adresBuitenland2")]
    public string? AdresBuitenland2 { get; set; }

    [JsonPropertyName("adresBuitenland3")]
    public string? AdresBuitenland3 { get; set; }

    [JsonPropertyName("landPostadres")]
    public string? LandPostadres { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// Write-side twin without the extension dictionary.
/// </summary>
public sealed class BuitenlandsCorrespondentieadresVerzendingRequestInput
{
    [JsonPropertyName("adresBuitenland1")]
    public string? AdresBuitenland1 { get; set; }

    [JsonPropertyName("adresBuitenland2")]
    public string? AdresBuitenland2 { get; set; }

    [JsonPropertyName("adresBuitenland3")]
    public string? AdresBuitenland3 { get; set; }

    [JsonPropertyName("landPostadres")]
    public string? LandPostadres { get; set; }
}

/// <summary>
/// Postal address built from a box or reply number, which is a long, plus its postcode, type and
/// town.
/// </summary>
public sealed class BuitenlandsCorrespondentiepostadresVerzending
{
    [JsonPropertyName("postBusOfAntwoordnummer")]
    public long? PostBusOfAntwoordnummer { get; set; }

    [JsonPropertyName("postadresPostcode")]
    public string? PostadresPostcode { get; set; }

    [JsonPropertyName("postadresType")]
    public string? PostadresType { get; set; }

    [JsonPropertyName("woonplaatsnaam")]
    public string? Woonplaatsnaam { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// Write-side twin without the extension dictionary.
/// </summary>
public sealed class BuitenlandsCorrespondentiepostadresVerzendingRequestInput
{
    [JsonPropertyName("postBusOfAntwoordnummer")]
    public long? PostBusOfAntwoordnummer { get; set; }

    [JsonPropertyName("postadresPostcode")]
    public string? PostadresPostcode { get; set; }

    [JsonPropertyName("postadresType")]
    public string? PostadresType { get; set; }

    [JsonPropertyName("woonplaatsnaam")]
    public string? Woonplaatsnaam { get; set; }
}

/// <summary>
/// Search body for documents. It has no extension dictionary, so only these four members are
/// written.
/// </summary>
public sealed class EIOZoekRequestInput
{
    /// <summary>
    /// Written as uuid__in with a double underscore, and it holds a list of IDs rather than one
    /// value; the name must match the server's exactly.
    /// </summary>
    [JsonPropertyName("uuid__in")]
    public List<string>? UuidIn { get; set; }

    [JsonPropertyName("identificatie")]
    public string? Identificatie { get; set; }

    [JsonPropertyName("bronorganisatie")]
    public string? Bronorganisatie { get; set; }

    [JsonPropertyName("expand")]
    public string? Expand { get; set; }
}

/// <summary>
/// Full document as the API returns it, from URL and identifiers through content, dates, signature,
/// checksum, file parts and keywords. EnkelvoudigInformatieObjectCreateLock repeats these fields
/// instead of inheriting them, so a field added here does not reach that class.
/// </summary>
public class EnkelvoudigInformatieObject
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("identificatie")]
    public string? Identificatie { get; set; }

    [JsonPropertyName("bronorganisatie")]
    public string? Bronorganisatie { get; set; }

    /// <summary>
    /// Creatiedatum, Ontvangstdatum and Verzenddatum are DateOnly and hold a calendar date only;
    /// BeginRegistratie is a DateTimeOffset and keeps time and offset.
    /// </summary>
    [JsonPropertyName("creatiedatum")]
    public DateOnly? Creatiedatum { get; set; }

    [JsonPropertyName("titel")]
    public string? Titel { get; set; }

    [JsonPropertyName("vertrouwelijkheidaanduiding")]
    public string? Vertrouwelijkheidaanduiding { get; set; }

    [JsonPropertyName("isGereedVoorPublicatie")]
    public bool? IsGereedVoorPublicatie { get; set; }

    [JsonPropertyName("tonenAanInitiator")]
    public bool? TonenAanInitiator { get; set; }

    [JsonPropertyName("auteur")]
    public string? Auteur { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("inhoudIsVervallen")]
    public bool? InhoudIsVervallen { get; set; }

    [JsonPropertyName("formaat")]
    public string? Formaat { get; set; }

    [JsonPropertyName("taal")]
    public string? Taal { get; set; }

    [JsonPropertyName("versie")]
    public long? Versie { get; set; }

    [JsonPropertyName("beginRegistratie")]
    public DateTimeOffset? BeginRegistratie { get; set; }

    [JsonPropertyName("bestandsnaam")]
    public string? Bestandsnaam { get; set; }

    [JsonPropertyName("inhoud")]
    public string? Inhoud { get; set; }

    [JsonPropertyName("bestandsomvang")]
    public long? Bestandsomvang { get; set; }

    [JsonPropertyName("link")]
    public string? Link { get; set; }

    [JsonPropertyName("beschrijving")]
    public string? Beschrijving { get; set; }

    [JsonPropertyName("ontvangstdatum")]
    public DateOnly? Ontvangstdatum { get; set; }

    [JsonPropertyName("verzenddatum")]
    public DateOnly? Verzenddatum { get; set; }

    [JsonPropertyName("indicatieGebruiksrecht")]
    public bool? IndicatieGebruiksrecht { get; set; }

    [JsonPropertyName("verschijningsvorm")]
    public string? Verschijningsvorm { get; set; }

    [JsonPropertyName("ondertekening")]
    public Ondertekening? Ondertekening { get; set; }

    [JsonPropertyName("integriteit")]
    public Integriteit? Integriteit { get; set; }

    [JsonPropertyName("informatieobjecttype")]
    public string? Informatieobjecttype { get; set; }

    [JsonPropertyName("locked")]
    public bool? Locked { get; set; }

    /// <summary>
    /// Null when the JSON leaves the member out, which is different from an empty list sent by the
    /// server.
    /// </summary>
    [JsonPropertyName("bestandsdelen")]
    public List<BestandsDeel>? Bestandsdelen { get; set; }

    [JsonPropertyName("trefwoorden")]
    public List<string>? Trefwoorden { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// Same field set as EnkelvoudigInformatieObject, declared again rather than inherited, plus Lock.
/// EnkelvoudigInformatieObjectWithLock derives from this class without adding members, so both
/// serialize alike.
/// </summary>
public class EnkelvoudigInformatieObjectCreateLock
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("identificatie")]
    public string? Identificatie { get; set; }

    [JsonPropertyName("bronorganisatie")]
    public string? Bronorganisatie { get; set; }

    [JsonPropertyName("creatiedatum")]
    public DateOnly? Creatiedatum { get; set; }

    [JsonPropertyName("titel")]
    public string? Titel { get; set; }

    [JsonPropertyName("vertrouwelijkheidaanduiding")]
    public string? Vertrouwelijkheidaanduiding { get; set; }

    [JsonPropertyName("isGereedVoorPublicatie")]
    public bool? IsGereedVoorPublicatie { get; set; }

    [JsonPropertyName("tonenAanInitiator")]
    public bool? TonenAanInitiator { get; set; }

    [JsonPropertyName("auteur")]
    public string? Auteur { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("inhoudIsVervallen")]
    public bool? InhoudIsVervallen { get; set; }

    [JsonPropertyName("formaat")]
    public string? Formaat { get; set; }

    [JsonPropertyName("taal")]
    public string? Taal { get; set; }

    [JsonPropertyName("versie")]
    public long? Versie { get; set; }

    [JsonPropertyName("beginRegistratie")]
    public DateTimeOffset? BeginRegistratie { get; set; }

    [JsonPropertyName("bestandsnaam")]
    public string? Bestandsnaam { get; set; }

    [JsonPropertyName("inhoud")]
    public string? Inhoud { get; set; }

    [JsonPropertyName("bestandsomvang")]
    public long? Bestandsomvang { get; set; }

    [JsonPropertyName("link")]
    public string? Link { get; set; }

    [JsonPropertyName("beschrijving")]
    public string? Beschrijving { get; set; }

    [JsonPropertyName("ontvangstdatum")]
    public DateOnly? Ontvangstdatum { get; set; }

    [JsonPropertyName("verzenddatum")]
    public DateOnly? Verzenddatum { get; set; }

    [JsonPropertyName("indicatieGebruiksrecht")]
    public bool? IndicatieGebruiksrecht { get; set; }

    [JsonPropertyName("verschijningsvorm")]
    public string? Verschijningsvorm { get; set; }

    [JsonPropertyName("ondertekening")]
    public Ondertekening? Ondertekening { get; set; }

    [JsonPropertyName("integriteit")]
    public Integriteit? Integriteit { get; set; }

    [JsonPropertyName("informatieobjecttype")]
    public string? Informatieobjecttype { get; set; }

    [JsonPropertyName("locked")]
    public bool? Locked { get; set; }

    [JsonPropertyName("bestandsdelen")]
    public List<BestandsDeel>? Bestandsdelen { get; set; }

    [JsonPropertyName("trefwoorden")]
    public List<string>? Trefwoorden { get; set; }

    [JsonPropertyName("lock")]
    public string? Lock { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// Create body: the document fields minus url, versie, beginRegistratie, locked and bestandsdelen,
/// with signature and checksum in their RequestInput forms. It has no extension dictionary, so it
/// writes only what is declared here, and its subclasses inherit that.
/// </summary>
public class EnkelvoudigInformatieObjectCreateLockRequestInput
{
    [JsonPropertyName("identificatie")]
    public string? Identificatie { get; set; }

    [JsonPropertyName("bronorganisatie")]
    public string? Bronorganisatie { get; set; }

    [JsonPropertyName("creatiedatum")]
    public DateOnly? Creatiedatum { get; set; }

    [JsonPropertyName("titel")]
    public string? Titel { get; set; }

    [JsonPropertyName("vertrouwelijkheidaanduiding")]
    public string? Vertrouwelijkheidaanduiding { get; set; }

    [JsonPropertyName("isGereedVoorPublicatie")]
    public bool? IsGereedVoorPublicatie { get; set; }

    [JsonPropertyName("tonenAanInitiator")]
    public bool? TonenAanInitiator { get; set; }

    [JsonPropertyName("auteur")]
    public string? Auteur { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("inhoudIsVervallen")]
    public bool? InhoudIsVervallen { get; set; }

    [JsonPropertyName("formaat")]
    public string? Formaat { get; set; }

    [JsonPropertyName("taal")]
    public string? Taal { get; set; }

    [JsonPropertyName("bestandsnaam")]
    public string? Bestandsnaam { get; set; }

    [JsonPropertyName("inhoud")]
    public string? Inhoud { get; set; }

    [JsonPropertyName("bestandsomvang")]
    public long? Bestandsomvang { get; set; }

    [JsonPropertyName("link")]
    public string? Link { get; set; }

    [JsonPropertyName("beschrijving")]
    public string? Beschrijving { get; set; }

    [JsonPropertyName("ontvangstdatum")]
    public DateOnly? Ontvangstdatum { get; set; }

    [JsonPropertyName("verzenddatum")]
    public DateOnly? Verzenddatum { get; set; }

    [JsonPropertyName("indicatieGebruiksrecht")]
    public bool? IndicatieGebruiksrecht { get; set; }

    [JsonPropertyName("verschijningsvorm")]
    public string? Verschijningsvorm { get; set; }

    /// <summary>
    /// Typed as OndertekeningRequestInput, not Ondertekening, so a signature taken from a response
    /// has to be copied field by field before it fits here; the same holds for Integriteit below.
    /// </summary>
    [JsonPropertyName("ondertekening")]
    public OndertekeningRequestInput? Ondertekening { get; set; }

    [JsonPropertyName("integriteit")]
    public IntegriteitRequestInput? Integriteit { get; set; }

    [JsonPropertyName("informatieobjecttype")]
    public string? Informatieobjecttype { get; set; }

    [JsonPropertyName("trefwoorden")]
    public List<string>? Trefwoorden { get; set; }
}

/// <summary>
/// Body of _expand. The informatieobjecttype relation is kept as a mutable JsonObject of whatever
/// shape arrives, and any other expanded member lands in AdditionalProperties as a JsonElement.
/// </summary>
public sealed class EnkelvoudigInformatieObjectEmbedded
{
    [JsonPropertyName("informatieobjecttype")]
    public JsonObject? Informatieobjecttype { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// Document as read or listed, with the relations the expand query parameter asked for.
/// </summary>
public sealed class EnkelvoudigInformatieObjectExpanded : EnkelvoudigInformatieObject
{
    /// <summary>
    /// Stays null when the response carries no _expand member.
    /// </summary>
    [JsonPropertyName("_expand")]
    public EnkelvoudigInformatieObjectEmbedded? Expand { get; set; }
}

/// <summary>
/// Document as an update returns it: the same fields as after a create, the lock included.
/// </summary>
public sealed class EnkelvoudigInformatieObjectWithLock : EnkelvoudigInformatieObjectCreateLock;

/// <summary>
/// Update body of a locked document: the create fields plus the lock ID the lock call returned;
/// ReplaceContent and UpdateMetadata set it themselves.
/// </summary>
public class EnkelvoudigInformatieObjectWithLockRequestInput : EnkelvoudigInformatieObjectCreateLockRequestInput
{
    /// <summary>
    /// Declared only on this subclass, so a plain create body has no lock member at all.
    /// </summary>
    [JsonPropertyName("lock")]
    public string? Lock { get; set; }
}

/// <summary>
/// Fields a partial update may name through ZgwPatch; UpdateMetadata adds the lock.
/// </summary>
public sealed class PatchedEnkelvoudigInformatieObjectWithLockRequestInput : EnkelvoudigInformatieObjectWithLockRequestInput;

/// <summary>
/// Answer of the lock call: the lock ID that later changes and the unlock must carry.
/// </summary>
public sealed class LockEnkelvoudigInformatieObject
{
    /// <summary>
    /// Unlike most response shapes here, this class has no extension dictionary, so any other
    /// member of the lock answer is dropped on read.
    /// </summary>
    [JsonPropertyName("lock")]
    public string? Lock { get; set; }
}

/// <summary>
/// Body made of the lock string alone; the class has no other member to fill.
/// </summary>
public sealed class UnlockEnkelvoudigInformatieObjectRequestInput
{
    [JsonPropertyName("lock")]
    public string? Lock { get; set; }
}

/// <summary>
/// Terms of use of a document.
/// </summary>
public class Gebruiksrechten
{
    /// <summary>
    /// Startdatum and Einddatum are DateTimeOffset, unlike the DateOnly dates of the document
    /// shapes.
    /// </summary>
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("informatieobject")]
    public string? Informatieobject { get; set; }

    [JsonPropertyName("startdatum")]
    public DateTimeOffset? Startdatum { get; set; }

    [JsonPropertyName("einddatum")]
    public DateTimeOffset? Einddatum { get; set; }

    [JsonPropertyName("omschrijvingVoorwaarden")]
    public string? OmschrijvingVoorwaarden { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// _expand is kept as an untyped JsonObject here, unlike the typed
/// EnkelvoudigInformatieObjectEmbedded that documents use.
/// </summary>
public sealed class GebruiksrechtenExpanded : Gebruiksrechten
{
    [JsonPropertyName("_expand")]
    public JsonObject? Expand { get; set; }
}

/// <summary>
/// Same fields as Gebruiksrechten minus url and the extension dictionary.
/// PatchedGebruiksrechtenRequestInput derives from it unchanged.
/// </summary>
public class GebruiksrechtenRequestInput
{
    [JsonPropertyName("informatieobject")]
    public string? Informatieobject { get; set; }

    [JsonPropertyName("startdatum")]
    public DateTimeOffset? Startdatum { get; set; }

    [JsonPropertyName("einddatum")]
    public DateTimeOffset? Einddatum { get; set; }

    [JsonPropertyName("omschrijvingVoorwaarden")]
    public string? OmschrijvingVoorwaarden { get; set; }
}

/// <summary>
/// Adds nothing. Every inherited property is nullable with no default, so to this class a property
/// left unset and one set to null look the same; whether a null is written depends on the
/// serializer options.
/// </summary>
public sealed class PatchedGebruiksrechtenRequestInput : GebruiksrechtenRequestInput;

/// <summary>
/// Relation of a document to an object of another API (a case, a decision).
/// </summary>
public class ObjectInformatieObject
{
    /// <summary>
    /// Links the document URL in Informatieobject to the URL in Object, with ObjectType as a
    /// string. All three are plain strings, and nothing in this class checks their format.
    /// </summary>
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("informatieobject")]
    public string? Informatieobject { get; set; }

    [JsonPropertyName("object")]
    public string? Object { get; set; }

    [JsonPropertyName("objectType")]
    public string? ObjectType { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// _expand is kept as an untyped JsonObject, as in GebruiksrechtenExpanded.
/// </summary>
public sealed class ObjectInformatieObjectExpanded : ObjectInformatieObject
{
    [JsonPropertyName("_expand")]
    public JsonObject? Expand { get; set; }
}

/// <summary>
/// Write-side shape with no url and no extension dictionary.
/// </summary>
public sealed class ObjectInformatieObjectRequestInput
{
    [JsonPropertyName("informatieobject")]
    public string? Informatieobject { get; set; }

    [JsonPropertyName("object")]
    public string? Object { get; set; }

    [JsonPropertyName("objectType")]
    public string? ObjectType { get; set; }
}

/// <summary>
/// Signature of a document: its kind (soort) and date.
/// </summary>
public sealed class Ondertekening
{
    [JsonPropertyName("soort")]
    public string? Soort { get; set; }

    /// <summary>
    /// DateOnly, so this holds a calendar date without a time part.
    /// </summary>
    [JsonPropertyName("datum")]
    public DateOnly? Datum { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// Write-side twin of Ondertekening without the extension dictionary.
/// </summary>
public sealed class OndertekeningRequestInput
{
    [JsonPropertyName("soort")]
    public string? Soort { get; set; }

    [JsonPropertyName("datum")]
    public DateOnly? Datum { get; set; }
}

/// <summary>
/// Checksum of a document's content: algorithm, value and the date it was taken.
/// </summary>
public sealed class Integriteit
{
    [JsonPropertyName("algoritme")]
    public string? Algoritme { get; set; }

    /// <summary>
    /// Waarde is a string, so the checksum value is passed through as text.
    /// </summary>
    [JsonPropertyName("waarde")]
    public string? Waarde { get; set; }

    [JsonPropertyName("datum")]
    public DateOnly? Datum { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// Write-side twin of Integriteit without the extension dictionary.
/// </summary>
public sealed class IntegriteitRequestInput
{
    [JsonPropertyName("algoritme")]
    public string? Algoritme { get; set; }

    [JsonPropertyName("waarde")]
    public string? Waarde { get; set; }

    [JsonPropertyName("datum")]
    public DateOnly? Datum { get; set; }
}

/// <summary>
/// Fields of a dispatch that a partial update may name through ZgwPatch.
/// </summary>
public sealed class PatchedVerzendingRequestInput : VerzendingRequestInput;
