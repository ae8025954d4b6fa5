using Brateria.Enterprise.CommonGround.Models;
using Brateria.Enterprise.CommonGround.Models.Catalogi;

namespace Brateria.Enterprise.CommonGround.Services;

/// <summary>
/// Client for Catalogi API operations
/// </summary>
public interface ICatalogiApiClient
{
    /// <summary>
    /// Get all Catalogs
    /// </summary>
    /// <param name="page">Page number</param>
    /// <param name="pageSize">Page size</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Paginated list of Catalogs</returns>
    Task<ZgwPagedResponse<Catalogus>?> GetCatalogussenAsync(int? page = null, int? pageSize = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a specific Catalogus by URL
    /// </summary>
    /// <param name="catalogusUrl">Catalogus URL</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Catalogus</returns>
    Task<Catalogus?> GetCatalogusAsync(string catalogusUrl, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get ZaakTypes
    /// </summary>
    /// <param name="catalogus">Filter by catalogus URL</param>
    /// <param name="identificatie">Filter by identificatie</param>
    /// <param name="geldigOp">Filter by validity date</param>
    /// <param name="concept">Filter by concept status</param>
    /// <param name="page">Page number</param>
    /// <param name="pageSize">Page size</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Paginated list of ZaakTypes</returns>
    Task<ZgwPagedResponse<ZaakType>?> GetZaakTypenAsync(
        string? catalogus = null,
        string? identificatie = null,
        DateTime? geldigOp = null,
        bool? concept = null,
        int? page = null,
        int? pageSize = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a specific ZaakType by URL
    /// </summary>
    /// <param name="zaakTypeUrl">ZaakType URL</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>ZaakType</returns>
    Task<ZaakType?> GetZaakTypeAsync(string zaakTypeUrl, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get StatusTypes
    /// </summary>
    /// <param name="zaakType">Filter by zaak type URL</param>
    /// <param name="page">Page number</param>
    /// <param name="pageSize">Page size</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Paginated list of StatusTypes</returns>
    Task<ZgwPagedResponse<StatusType>?> GetStatusTypenAsync(
        string? zaakType = null,
        int? page = null,
        int? pageSize = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a specific StatusType by URL
    /// </summary>
    /// <param name="statusTypeUrl">StatusType URL</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>StatusType</returns>
    Task<StatusType?> GetStatusTypeAsync(string statusTypeUrl, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get InformatieObjectTypes
    /// </summary>
    /// <param name="catalogus">Filter by catalogus URL</param>
    /// <param name="geldigOp">Filter by validity date</param>
    /// <param name="page">Page number</param>
    /// <param name="pageSize">Page size</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Paginated list of InformatieObjectTypes</returns>
    Task<ZgwPagedResponse<InformatieObjectType>?> GetInformatieObjectTypenAsync(
        string? catalogus = null,
        DateTime? geldigOp = null,
        int? page = null,
        int? pageSize = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a specific InformatieObjectType by URL
    /// </summary>
    /// <param name="informatieObjectTypeUrl">InformatieObjectType URL</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>InformatieObjectType</returns>
    Task<InformatieObjectType?> GetInformatieObjectTypeAsync(string informatieObjectTypeUrl, CancellationToken cancellationToken = default);
}
