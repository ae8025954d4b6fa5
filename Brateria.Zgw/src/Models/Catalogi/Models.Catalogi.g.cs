using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

#nullable enable
#pragma warning disable CS1591

namespace Brateria.Zgw.Models.Catalogi
{
    public sealed class InformatieObjectTypeExpanded
    {
        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("catalogus")]
        public string? Catalogus { get; set; }

        [JsonPropertyName("omschrijving")]
        public string? Omschrijving { get; set; }

        [JsonPropertyName("vertrouwelijkheidaanduiding")]
        public string? Vertrouwelijkheidaanduiding { get; set; }

        [JsonPropertyName("beginGeldigheid")]
        public DateOnly? BeginGeldigheid { get; set; }

        [JsonPropertyName("eindeGeldigheid")]
        public DateOnly? EindeGeldigheid { get; set; }

        [JsonPropertyName("beginObject")]
        public DateOnly? BeginObject { get; set; }

        [JsonPropertyName("eindeObject")]
        public DateOnly? EindeObject { get; set; }

        [JsonPropertyName("concept")]
        public bool? Concept { get; set; }

        [JsonPropertyName("zaaktypen")]
        public List<string>? Zaaktypen { get; set; }

        [JsonPropertyName("zaaktypeIdentificaties")]
        public List<string>? ZaaktypeIdentificaties { get; set; }

        [JsonPropertyName("besluittypen")]
        public List<string>? Besluittypen { get; set; }

        [JsonPropertyName("besluittypeOmschrijving")]
        public List<string>? BesluittypeOmschrijving { get; set; }

        [JsonPropertyName("informatieobjectcategorie")]
        public string? Informatieobjectcategorie { get; set; }

        [JsonPropertyName("trefwoord")]
        public List<string>? Trefwoord { get; set; }

        [JsonPropertyName("omschrijvingGeneriek")]
        public InformatieObjectTypeOmschrijvingGeneriek? OmschrijvingGeneriek { get; set; }

        [JsonPropertyName("_expand")]
        public InformatieObjectTypeEmbedded? Expand { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? AdditionalProperties { get; set; }
    }

    public sealed class InformatieObjectTypeOmschrijvingGeneriek
    {
        [JsonPropertyName("informatieobjecttypeOmschrijvingGeneriek")]
        public string? InformatieobjecttypeOmschrijvingGeneriek { get; set; }

        [JsonPropertyName("definitieInformatieobjecttypeOmschrijvingGeneriek")]
        public string? DefinitieInformatieobjecttypeOmschrijvingGeneriek { get; set; }

        [JsonPropertyName("herkomstInformatieobjecttypeOmschrijvingGeneriek")]
        public string? HerkomstInformatieobjecttypeOmschrijvingGeneriek { get; set; }

        [JsonPropertyName("hierarchieInformatieobjecttypeOmschrijvingGeneriek")]
        public string? HierarchieInformatieobjecttypeOmschrijvingGeneriek { get; set; }

        [JsonPropertyName("opmerkingInformatieobjecttypeOmschrijvingGeneriek")]
        public string? OpmerkingInformatieobjecttypeOmschrijvingGeneriek { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? AdditionalProperties { get; set; }
    }

    public sealed class ReferentieProces
    {
        [JsonPropertyName("naam")]
        public string? Naam { get; set; }

        [JsonPropertyName("link")]
        public string? Link { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? AdditionalProperties { get; set; }
    }

    public sealed class ResultaatTypeEmbedded
    {
        [JsonPropertyName("catalogus")]
        public System.Text.Json.Nodes.JsonNode? Catalogus { get; set; }

        [JsonPropertyName("zaaktype")]
        public System.Text.Json.Nodes.JsonNode? Zaaktype { get; set; }

        [JsonPropertyName("besluittypen")]
        public List<BesluitTypeExpanded>? Besluittypen { get; set; }

        [JsonPropertyName("informatieobjecttypen")]
        public List<InformatieObjectTypeExpanded>? Informatieobjecttypen { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? AdditionalProperties { get; set; }
    }

    public sealed class ResultaatTypeExpanded
    {
        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("zaaktype")]
        public string? Zaaktype { get; set; }

        [JsonPropertyName("zaaktypeIdentificatie")]
        public string? ZaaktypeIdentificatie { get; set; }

        [JsonPropertyName("omschrijving")]
        public string? Omschrijving { get; set; }

        [JsonPropertyName("resultaattypeomschrijving")]
        public string? Resultaattypeomschrijving { get; set; }

        [JsonPropertyName("omschrijvingGeneriek")]
        public string? OmschrijvingGeneriek { get; set; }

        [JsonPropertyName("selectielijstklasse")]
        public string? Selectielijstklasse { get; set; }

        [JsonPropertyName("toelichting")]
        public string? Toelichting { get; set; }

        [JsonPropertyName("archiefnominatie")]
        public string? Archiefnominatie { get; set; }

        [JsonPropertyName("archiefactietermijn")]
        public string? Archiefactietermijn { get; set; }

        [JsonPropertyName("brondatumArchiefprocedure")]
        public BrondatumArchiefprocedure? BrondatumArchiefprocedure { get; set; }

        [JsonPropertyName("procesobjectaard")]
        public string? Procesobjectaard { get; set; }

        [JsonPropertyName("catalogus")]
        public string? Catalogus { get; set; }

        [JsonPropertyName("beginGeldigheid")]
        public DateOnly? BeginGeldigheid { get; set; }

        [JsonPropertyName("eindeGeldigheid")]
        public DateOnly? EindeGeldigheid { get; set; }

        [JsonPropertyName("beginObject")]
        public DateOnly? BeginObject { get; set; }

        [JsonPropertyName("eindeObject")]
        public DateOnly? EindeObject { get; set; }

        [JsonPropertyName("indicatieSpecifiek")]
        public bool? IndicatieSpecifiek { get; set; }

        [JsonPropertyName("procestermijn")]
        public string? Procestermijn { get; set; }

        [JsonPropertyName("besluittypen")]
        public List<string>? Besluittypen { get; set; }

        [JsonPropertyName("besluittypeOmschrijving")]
        public List<string>? BesluittypeOmschrijving { get; set; }

        [JsonPropertyName("informatieobjecttypen")]
        public List<string>? Informatieobjecttypen { get; set; }

        [JsonPropertyName("informatieobjecttypeOmschrijving")]
        public List<string>? InformatieobjecttypeOmschrijving { get; set; }

        [JsonPropertyName("_expand")]
        public ResultaatTypeEmbedded? Expand { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? AdditionalProperties { get; set; }
    }

    public sealed class RolTypeEmbedded
    {
        [JsonPropertyName("catalogus")]
        public System.Text.Json.Nodes.JsonNode? Catalogus { get; set; }

        [JsonPropertyName("zaaktype")]
        public System.Text.Json.Nodes.JsonNode? Zaaktype { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? AdditionalProperties { get; set; }
    }

    public sealed class RolTypeExpanded
    {
        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("zaaktype")]
        public string? Zaaktype { get; set; }

        [JsonPropertyName("zaaktypeIdentificatie")]
        public string? ZaaktypeIdentificatie { get; set; }

        [JsonPropertyName("omschrijving")]
        public string? Omschrijving { get; set; }

        [JsonPropertyName("omschrijvingGeneriek")]
        public string? OmschrijvingGeneriek { get; set; }

        [JsonPropertyName("catalogus")]
        public string? Catalogus { get; set; }

        [JsonPropertyName("beginGeldigheid")]
        public DateOnly? BeginGeldigheid { get; set; }

        [JsonPropertyName("eindeGeldigheid")]
        public DateOnly? EindeGeldigheid { get; set; }

        [JsonPropertyName("beginObject")]
        public DateOnly? BeginObject { get; set; }

        [JsonPropertyName("eindeObject")]
        public DateOnly? EindeObject { get; set; }

        [JsonPropertyName("_expand")]
        public RolTypeEmbedded? Expand { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? AdditionalProperties { get; set; }
    }

    public sealed class StatusTypeEmbedded
    {
        [JsonPropertyName("catalogus")]
        public System.Text.Json.Nodes.JsonNode? Catalogus { get; set; }

        [JsonPropertyName("zaaktype")]
        public System.Text.Json.Nodes.JsonNode? Zaaktype { get; set; }

        [JsonPropertyName("eigenschappen")]
        public List<EigenschapExpanded>? Eigenschappen { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? AdditionalProperties { get; set; }
    }

    public sealed class StatusTypeExpanded
    {
        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("omschrijving")]
        public string? Omschrijving { get; set; }

        [JsonPropertyName("omschrijvingGeneriek")]
        public string? OmschrijvingGeneriek { get; set; }

        [JsonPropertyName("statustekst")]
        public string? Statustekst { get; set; }

        [JsonPropertyName("zaaktype")]
        public string? Zaaktype { get; set; }

        [JsonPropertyName("catalogus")]
        public string? Catalogus { get; set; }

        [JsonPropertyName("zaaktypeIdentificatie")]
        public string? ZaaktypeIdentificatie { get; set; }

        [JsonPropertyName("volgnummer")]
        public long? Volgnummer { get; set; }

        [JsonPropertyName("isEindstatus")]
        public bool? IsEindstatus { get; set; }

        [JsonPropertyName("informeren")]
        public bool? Informeren { get; set; }

        [JsonPropertyName("doorlooptijd")]
        public string? Doorlooptijd { get; set; }

        [JsonPropertyName("toelichting")]
        public string? Toelichting { get; set; }

        [JsonPropertyName("checklistitemStatustype")]
        public List<CheckListItem>? ChecklistitemStatustype { get; set; }

        [JsonPropertyName("eigenschappen")]
        public List<string>? Eigenschappen { get; set; }

        [JsonPropertyName("beginGeldigheid")]
        public DateOnly? BeginGeldigheid { get; set; }

        [JsonPropertyName("eindeGeldigheid")]
        public DateOnly? EindeGeldigheid { get; set; }

        [JsonPropertyName("beginObject")]
        public DateOnly? BeginObject { get; set; }

        [JsonPropertyName("eindeObject")]
        public DateOnly? EindeObject { get; set; }

        [JsonPropertyName("_expand")]
        public StatusTypeEmbedded? Expand { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? AdditionalProperties { get; set; }
    }

    public sealed class ZaakObjectTypeEmbedded
    {
        [JsonPropertyName("zaaktype")]
        public System.Text.Json.Nodes.JsonNode? Zaaktype { get; set; }

        [JsonPropertyName("resultaattypen")]
        public List<ResultaatTypeExpanded>? Resultaattypen { get; set; }

        [JsonPropertyName("statustypen")]
        public List<StatusTypeExpanded>? Statustypen { get; set; }

        [JsonPropertyName("catalogus")]
        public System.Text.Json.Nodes.JsonNode? Catalogus { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? AdditionalProperties { get; set; }
    }

    public sealed class ZaakObjectTypeExpanded
    {
        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("anderObjecttype")]
        public bool? AnderObjecttype { get; set; }

        [JsonPropertyName("beginGeldigheid")]
        public DateOnly? BeginGeldigheid { get; set; }

        [JsonPropertyName("eindeGeldigheid")]
        public DateOnly? EindeGeldigheid { get; set; }

        [JsonPropertyName("beginObject")]
        public DateOnly? BeginObject { get; set; }

        [JsonPropertyName("eindeObject")]
        public DateOnly? EindeObject { get; set; }

        [JsonPropertyName("objecttype")]
        public string? Objecttype { get; set; }

        [JsonPropertyName("relatieOmschrijving")]
        public string? RelatieOmschrijving { get; set; }

        [JsonPropertyName("zaaktype")]
        public string? Zaaktype { get; set; }

        [JsonPropertyName("zaaktypeIdentificatie")]
        public string? ZaaktypeIdentificatie { get; set; }

        [JsonPropertyName("resultaattypen")]
        public List<string>? Resultaattypen { get; set; }

        [JsonPropertyName("resultaattypeOmschrijving")]
        public List<string>? ResultaattypeOmschrijving { get; set; }

        [JsonPropertyName("statustypen")]
        public List<string>? Statustypen { get; set; }

        [JsonPropertyName("catalogus")]
        public string? Catalogus { get; set; }

        [JsonPropertyName("_expand")]
        public ZaakObjectTypeEmbedded? Expand { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? AdditionalProperties { get; set; }
    }

    public sealed class ZaakTypeEmbedded
    {
        [JsonPropertyName("zaakobjecttypen")]
        public List<ZaakObjectTypeExpanded>? Zaakobjecttypen { get; set; }

        [JsonPropertyName("catalogus")]
        public System.Text.Json.Nodes.JsonNode? Catalogus { get; set; }

        [JsonPropertyName("statustypen")]
        public List<StatusTypeExpanded>? Statustypen { get; set; }

        [JsonPropertyName("resultaattypen")]
        public List<ResultaatTypeExpanded>? Resultaattypen { get; set; }

        [JsonPropertyName("eigenschappen")]
        public List<EigenschapExpanded>? Eigenschappen { get; set; }

        [JsonPropertyName("informatieobjecttypen")]
        public List<InformatieObjectTypeExpanded>? Informatieobjecttypen { get; set; }

        [JsonPropertyName("roltypen")]
        public List<RolTypeExpanded>? Roltypen { get; set; }

        [JsonPropertyName("besluittypen")]
        public List<BesluitTypeExpanded>? Besluittypen { get; set; }

        [JsonPropertyName("deelzaaktypen")]
        public List<ZaakTypeExpanded>? Deelzaaktypen { get; set; }

        [JsonPropertyName("gerelateerdeZaaktypen")]
        public List<ZaakTypeExpanded>? GerelateerdeZaaktypen { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? AdditionalProperties { get; set; }
    }

    public sealed class ZaakTypeExpanded
    {
        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("identificatie")]
        public string? Identificatie { get; set; }

        [JsonPropertyName("omschrijving")]
        public string? Omschrijving { get; set; }

        [JsonPropertyName("omschrijvingGeneriek")]
        public string? OmschrijvingGeneriek { get; set; }

        [JsonPropertyName("vertrouwelijkheidaanduiding")]
        public string? Vertrouwelijkheidaanduiding { get; set; }

        [JsonPropertyName("doel")]
        public string? Doel { get; set; }

        [JsonPropertyName("aanleiding")]
        public string? Aanleiding { get; set; }

        [JsonPropertyName("toelichting")]
        public string? Toelichting { get; set; }

        [JsonPropertyName("indicatieInternOfExtern")]
        public string? IndicatieInternOfExtern { get; set; }

        [JsonPropertyName("handelingInitiator")]
        public string? HandelingInitiator { get; set; }

        [JsonPropertyName("onderwerp")]
        public string? Onderwerp { get; set; }

        [JsonPropertyName("handelingBehandelaar")]
        public string? HandelingBehandelaar { get; set; }

        [JsonPropertyName("doorlooptijd")]
        public string? Doorlooptijd { get; set; }

        [JsonPropertyName("servicenorm")]
        public string? Servicenorm { get; set; }

        [JsonPropertyName("opschortingEnAanhoudingMogelijk")]
        public bool? OpschortingEnAanhoudingMogelijk { get; set; }

        [JsonPropertyName("verlengingMogelijk")]
        public bool? VerlengingMogelijk { get; set; }

        [JsonPropertyName("verlengingstermijn")]
        public string? Verlengingstermijn { get; set; }

        [JsonPropertyName("trefwoorden")]
        public List<string>? Trefwoorden { get; set; }

        [JsonPropertyName("publicatieIndicatie")]
        public bool? PublicatieIndicatie { get; set; }

        [JsonPropertyName("publicatietekst")]
        public string? Publicatietekst { get; set; }

        [JsonPropertyName("verantwoordingsrelatie")]
        public List<string>? Verantwoordingsrelatie { get; set; }

        [JsonPropertyName("productenOfDiensten")]
        public List<string>? ProductenOfDiensten { get; set; }

        [JsonPropertyName("selectielijstProcestype")]
        public string? SelectielijstProcestype { get; set; }

        [JsonPropertyName("referentieproces")]
        public ReferentieProces? Referentieproces { get; set; }

        [JsonPropertyName("verantwoordelijke")]
        public string? Verantwoordelijke { get; set; }

        [JsonPropertyName("zaakobjecttypen")]
        public List<string>? Zaakobjecttypen { get; set; }

        [JsonPropertyName("broncatalogus")]
        public BronCatalogus? Broncatalogus { get; set; }

        [JsonPropertyName("bronzaaktype")]
        public BronZaaktype? Bronzaaktype { get; set; }

        [JsonPropertyName("catalogus")]
        public string? Catalogus { get; set; }

        [JsonPropertyName("statustypen")]
        public List<string>? Statustypen { get; set; }

        [JsonPropertyName("resultaattypen")]
        public List<string>? Resultaattypen { get; set; }

        [JsonPropertyName("eigenschappen")]
        public List<string>? Eigenschappen { get; set; }

        [JsonPropertyName("informatieobjecttypen")]
        public List<string>? Informatieobjecttypen { get; set; }

        [JsonPropertyName("informatieobjecttypeOmschrijving")]
        public List<string>? InformatieobjecttypeOmschrijving { get; set; }

        [JsonPropertyName("roltypen")]
        public List<string>? Roltypen { get; set; }

        [JsonPropertyName("besluittypen")]
        public List<string>? Besluittypen { get; set; }

        [JsonPropertyName("besluittypeOmschrijving")]
        public List<string>? BesluittypeOmschrijving { get; set; }

        [JsonPropertyName("deelzaaktypen")]
        public List<string>? Deelzaaktypen { get; set; }

        [JsonPropertyName("deelzaaktypeIdentificaties")]
        public List<string>? DeelzaaktypeIdentificaties { get; set; }

        [JsonPropertyName("gerelateerdeZaaktypen")]
        public List<ZaakTypenRelatie>? GerelateerdeZaaktypen { get; set; }

        [JsonPropertyName("beginGeldigheid")]
        public DateOnly? BeginGeldigheid { get; set; }

        [JsonPropertyName("eindeGeldigheid")]
        public DateOnly? EindeGeldigheid { get; set; }

        [JsonPropertyName("beginObject")]
        public DateOnly? BeginObject { get; set; }

        [JsonPropertyName("eindeObject")]
        public DateOnly? EindeObject { get; set; }

        [JsonPropertyName("versiedatum")]
        public DateOnly? Versiedatum { get; set; }

        [JsonPropertyName("concept")]
        public bool? Concept { get; set; }

        [JsonPropertyName("_expand")]
        public ZaakTypeEmbedded? Expand { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? AdditionalProperties { get; set; }
    }

    public sealed class ZaakTypeInformatieObjectTypeEmbedded
    {
        [JsonPropertyName("zaaktype")]
        public System.Text.Json.Nodes.JsonNode? Zaaktype { get; set; }

        [JsonPropertyName("catalogus")]
        public System.Text.Json.Nodes.JsonNode? Catalogus { get; set; }

        [JsonPropertyName("informatieobjecttype")]
        public System.Text.Json.Nodes.JsonNode? Informatieobjecttype { get; set; }

        [JsonPropertyName("statustype")]
        public System.Text.Json.Nodes.JsonNode? Statustype { get; set; }

        [JsonExtensionData]
        public Dictionary<string, System.Text.Json.JsonElement>? AdditionalProperties { get; set; }
    }
}
