/*
 * Reads the catalog side of the ZGW API: catalogs, case types, status types and information object
 * types, each as a paged list or as a single resource. List methods put only the filters the
 * caller supplied into a dictionary. They pass it to the inherited BuildQueryString and append the
 * result to a fixed /api/v1 path. Single-resource methods take the resource's full URL and keep
 * only its path. Every request goes through the inherited GetAsync on the HttpClient whose
 * BaseAddress the constructor sets from configuration, so the host of a passed-in URL is never
 * used.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Brateria.Enterprise.CommonGround.Authentication;
using Brateria.Enterprise.CommonGround.Configuration;
using Brateria.Enterprise.CommonGround.Models;
using Brateria.Enterprise.CommonGround.Models.Catalogi;
using System.Net.Http;
using System.Text.Json;

namespace Brateria.Enterprise.CommonGround.Services;

/// <summary>
/// Client voor ZGW Catalogi API
/// </summary>
public class CatalogiApiClient : ZgwBaseHttpClient, ICatalogiApiClient
{
    /// <summary>
    /// Configured Catalogi API URL with trailing slashes removed, assigned once in the constructor.
    /// </summary>
    private readonly string _baseUrl;

    public CatalogiApiClient(
        HttpClient httpClient,
        IZgwAuthenticationService authService,
        IOptions<ZgwConfiguration> configuration,
        ILogger<CatalogiApiClient> logger)
        : base(httpClient, authService, logger)
    {
        // TrimEnd removes every trailing slash, so values ending in one or several slashes give
        // the same base; new Uri then throws if the result is not an absolute URI.
        _baseUrl = configuration.Value.CatalogiApiUrl.TrimEnd('/');
        // The base address is set on the injected HttpClient itself, so the relative paths built
        // below resolve against it.
        _httpClient.BaseAddress = new Uri(_baseUrl);
    }

    /// <summary>
    /// Haal lijst van catalogussen op
    /// </summary>
    public async Task<ZgwPagedResponse<Catalogus>> GetCatalogussenAsync(
        int? page = null,
        int? pageSize = null,
        CancellationToken cancellationToken = default)
    {
        // Only parameters that have a value are added, so an unset page or page size is left out
        // of the query entirely.
        var queryParams = new Dictionary<string, object?>();
        if (page.HasValue) queryParams["page"] = page.Value;
        if (pageSize.HasValue) queryParams["page_size"] = pageSize.Value;

        var queryString = BuildQueryString(queryParams);
        return await GetAsync<ZgwPagedResponse<Catalogus>>($"/api/v1/catalogussen{queryString}", cancellationToken);
    }

    /// <summary>
    /// Haal specifieke catalogus op
    /// </summary>
    public async Task<Catalogus> GetCatalogusAsync(string catalogusUrl, CancellationToken cancellationToken = default)
    {
        // Only the absolute path of the given URL is kept. Scheme, host, port and any query string
        // are dropped, and the request goes to the configured base address. A relative string
        // makes the Uri constructor throw.
        var uri = new Uri(catalogusUrl);
        var path = uri.AbsolutePath;
        return await GetAsync<Catalogus>(path, cancellationToken);
    }

    /// <summary>
    /// Haal lijst van zaaktypen op
    /// </summary>
    public async Task<ZgwPagedResponse<ZaakType>> GetZaakTypenAsync(
        string? catalogus = null,
        string? identificatie = null,
        DateTime? geldigOp = null,
        bool? concept = null,
        int? page = null,
        int? pageSize = null,
        CancellationToken cancellationToken = default)
    {
        var queryParams = new Dictionary<string, object?>();
        // IsNullOrEmpty makes an empty string behave the same as an omitted filter.
        if (!string.IsNullOrEmpty(catalogus)) queryParams["catalogus"] = catalogus;
        if (!string.IsNullOrEmpty(identificatie)) queryParams["identificatie"] = identificatie;
        // The date is sent as year-month-day with no time part, so any time of day in geldigOp has
        // no effect on the query.
        if (geldigOp.HasValue) queryParams["geldig_op"] = geldigOp.Value.ToString("yyyy-MM-dd");
        // bool.ToString yields True or False; lowering it sends true or false.
        if (concept.HasValue) queryParams["concept"] = concept.Value.ToString().ToLower();
        if (page.HasValue) queryParams["page"] = page.Value;
        if (pageSize.HasValue) queryParams["page_size"] = pageSize.Value;

        var queryString = BuildQueryString(queryParams);
        return await GetAsync<ZgwPagedResponse<ZaakType>>($"/api/v1/zaaktypen{queryString}", cancellationToken);
    }

    /// <summary>
    /// Haal specifiek zaaktype op
    /// </summary>
    public async Task<ZaakType> GetZaakTypeAsync(string zaakTypeUrl, CancellationToken cancellationToken = default)
    {
        var uri = new Uri(zaakTypeUrl);
        var path = uri.AbsolutePath;
        return await GetAsync<ZaakType>(path, cancellationToken);
    }

    /// <summary>
    /// Haal lijst van statustypen op
    /// </summary>
    public async Task<ZgwPagedResponse<StatusType>> GetStatusTypenAsync(
        string? zaakType = null,
        int? page = null,
        int? pageSize = null,
        CancellationToken cancellationToken = default)
    {
        var queryParams = new Dictionary<string, object?>();
        // The zaaktype filter is passed through as given; no parsing of the value happens here.
        if (!string.IsNullOrEmpty(zaakType)) queryParams["zaaktype"] = zaakType;
        if (page.HasValue) queryParams["page"] = page.Value;
        if (pageSize.HasValue) queryParams["page_size"] = pageSize.Value;

        var queryString = BuildQueryString(queryParams);
        return await GetAsync<ZgwPagedResponse<StatusType>>($"/api/v1/statustypen{queryString}", cancellationToken);
    }

    /// <summary>
    /// Haal specifiek statustype op
    /// </summary>
    public async Task<StatusType> GetStatusTypeAsync(string statusTypeUrl, CancellationToken cancellationToken = default)
    {
        var uri = new Uri(statusTypeUrl);
        var path = uri.AbsolutePath;
        return await GetAsync<StatusType>(path, cancellationToken);
    }

    /// <summary>
    /// Haal lijst van informatieobjecttypen op
    /// </summary>
    public async Task<ZgwPagedResponse<InformatieObjectType>> GetInformatieObjectTypenAsync(
        string? catalogus = null,
        DateTime? geldigOp = null,
        int? page = null,
        int? pageSize = null,
        CancellationToken cancellationToken = default)
    {
        var queryParams = new Dictionary<string, object?>();
        if (!string.IsNullOrEmpty(catalogus)) queryParams["catalogus"] = catalogus;
        // Same date format as the case type query, so both endpoints receive geldig_op
        // identically.
        if (geldigOp.HasValue) queryParams["geldig_op"] = geldigOp.Value.ToString("yyyy-MM-dd");
        if (page.HasValue) queryParams["page"] = page.Value;
        if (pageSize.HasValue) queryParams["page_size"] = pageSize.Value;

        var queryString = BuildQueryString(queryParams);
        return await GetAsync<ZgwPagedResponse<InformatieObjectType>>($"/api/v1/informatieobjecttypen{queryString}", cancellationToken);
    }

    /// <summary>
    /// Haal specifiek informatieobjecttype op
    /// </summary>
    public async Task<InformatieObjectType> GetInformatieObjectTypeAsync(string informatieObjectTypeUrl, CancellationToken cancellationToken = default)
    {
        var uri = new Uri(informatieObjectTypeUrl);
        var path = uri.AbsolutePath;
        return await GetAsync<InformatieObjectType>(path, cancellationToken);
    }
}
