using Brateria.Zgw.Models.Catalogi;
using System.Net.Http;

namespace Brateria.Zgw;

/// <summary>Client for the Catalogi API: the catalogues and the types (case, status, role, result,
/// document and property types) that cases and documents refer to. Read only, one page per call;
/// follow Next with NextPageAsync.</summary>
public sealed class CatalogiClient : ZgwApiClient
{
    /// <summary>
    /// Internal so only ZgwClient builds it, on the transport it owns.
    /// </summary>
    internal CatalogiClient(ZgwTransport transport) : base(transport) { }

    /// <summary>Geeft een lijst van alle CATALOGUSsen.</summary>
    public Task<ZgwResult<ZgwPage<CatalogusExpanded>>> CatalogusListAsync(CatalogusListQuery? query = null, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<CatalogusExpanded>>(HttpMethod.Get, "catalogussen", null, query, "catalogus_list", cancellationToken);

    public ZgwResult<ZgwPage<CatalogusExpanded>> CatalogusList(CatalogusListQuery? query = null, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => CatalogusListAsync(query, cancellationToken));

    /// <summary>Geeft een lijst van alle ZAAKTYPEn.</summary>
    public Task<ZgwResult<ZgwPage<ZaakTypeExpanded>>> ZaaktypeListAsync(ZaaktypeListQuery? query = null, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<ZaakTypeExpanded>>(HttpMethod.Get, "zaaktypen", null, query, "zaaktype_list", cancellationToken);

    public ZgwResult<ZgwPage<ZaakTypeExpanded>> ZaaktypeList(ZaaktypeListQuery? query = null, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ZaaktypeListAsync(query, cancellationToken));

    /// <summary>Geeft de details van een ZAAKTYPE.</summary>
    public Task<ZgwResult<ZaakTypeExpanded>> ZaaktypeRetrieveAsync(string uuid, ZaaktypeRetrieveQuery? query = null, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZaakTypeExpanded>(HttpMethod.Get, $"zaaktypen/{Segment(uuid)}", null, query, "zaaktype_retrieve", cancellationToken);

    public ZgwResult<ZaakTypeExpanded> ZaaktypeRetrieve(string uuid, ZaaktypeRetrieveQuery? query = null, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ZaaktypeRetrieveAsync(uuid, query, cancellationToken));

    /// <summary>Geeft een lijst van alle STATUSTYPEn.</summary>
    public Task<ZgwResult<ZgwPage<StatusTypeExpanded>>> StatustypeListAsync(StatustypeListQuery? query = null, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<StatusTypeExpanded>>(HttpMethod.Get, "statustypen", null, query, "statustype_list", cancellationToken);

    public ZgwResult<ZgwPage<StatusTypeExpanded>> StatustypeList(StatustypeListQuery? query = null, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => StatustypeListAsync(query, cancellationToken));

    /// <summary>Geeft een lijst van alle ROLTYPEn.</summary>
    public Task<ZgwResult<ZgwPage<RolTypeExpanded>>> RoltypeListAsync(RoltypeListQuery? query = null, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<RolTypeExpanded>>(HttpMethod.Get, "roltypen", null, query, "roltype_list", cancellationToken);

    public ZgwResult<ZgwPage<RolTypeExpanded>> RoltypeList(RoltypeListQuery? query = null, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => RoltypeListAsync(query, cancellationToken));

    /// <summary>Geeft een lijst van alle RESULTAATTYPEn.</summary>
    public Task<ZgwResult<ZgwPage<ResultaatTypeExpanded>>> ResultaattypeListAsync(ResultaattypeListQuery? query = null, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<ResultaatTypeExpanded>>(HttpMethod.Get, "resultaattypen", null, query, "resultaattype_list", cancellationToken);

    public ZgwResult<ZgwPage<ResultaatTypeExpanded>> ResultaattypeList(ResultaattypeListQuery? query = null, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ResultaattypeListAsync(query, cancellationToken));

    /// <summary>Geeft een lijst van alle INFORMATIEOBJECTTYPEn.</summary>
    public Task<ZgwResult<ZgwPage<InformatieObjectTypeExpanded>>> InformatieobjecttypeListAsync(InformatieobjecttypeListQuery? query = null, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<InformatieObjectTypeExpanded>>(HttpMethod.Get, "informatieobjecttypen", null, query, "informatieobjecttype_list", cancellationToken);

    public ZgwResult<ZgwPage<InformatieObjectTypeExpanded>> InformatieobjecttypeList(InformatieobjecttypeListQuery? query = null, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => InformatieobjecttypeListAsync(query, cancellationToken));

    /// <summary>Geeft een lijst van alle ZAAKTYPE-INFORMATIEOBJECTTYPE relaties.</summary>
    public Task<ZgwResult<ZgwPage<ZaakTypeInformatieObjectTypeExpanded>>> ZaakinformatieobjecttypeListAsync(ZaakinformatieobjecttypeListQuery? query = null, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<ZaakTypeInformatieObjectTypeExpanded>>(HttpMethod.Get, "zaaktype-informatieobjecttypen", null, query, "zaakinformatieobjecttype_list", cancellationToken);

    public ZgwResult<ZgwPage<ZaakTypeInformatieObjectTypeExpanded>> ZaakinformatieobjecttypeList(ZaakinformatieobjecttypeListQuery? query = null, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ZaakinformatieobjecttypeListAsync(query, cancellationToken));

    /// <summary>Geeft een lijst van alle ZAAKOBJECTTYPEn.</summary>
    public Task<ZgwResult<ZgwPage<ZaakObjectTypeExpanded>>> ZaakobjecttypeListAsync(ZaakobjecttypeListQuery? query = null, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<ZaakObjectTypeExpanded>>(HttpMethod.Get, "zaakobjecttypen", null, query, "zaakobjecttype_list", cancellationToken);

    public ZgwResult<ZgwPage<ZaakObjectTypeExpanded>> ZaakobjecttypeList(ZaakobjecttypeListQuery? query = null, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ZaakobjecttypeListAsync(query, cancellationToken));

    /// <summary>Geeft een lijst van alle EIGENSCHAPpen.</summary>
    public Task<ZgwResult<ZgwPage<EigenschapExpanded>>> EigenschapListAsync(EigenschapListQuery? query = null, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<EigenschapExpanded>>(HttpMethod.Get, "eigenschappen", null, query, "eigenschap_list", cancellationToken);

    public ZgwResult<ZgwPage<EigenschapExpanded>> EigenschapList(EigenschapListQuery? query = null, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => EigenschapListAsync(query, cancellationToken));
}
