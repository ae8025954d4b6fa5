using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Brateria.Enterprise.CommonGround.Authentication;
using Brateria.Enterprise.CommonGround.Configuration;
using Brateria.Enterprise.CommonGround.Models;
using Brateria.Enterprise.CommonGround.Models.Zaken;

namespace Brateria.Enterprise.CommonGround.Services;

/// <summary>
/// Client voor ZGW Zaken API
/// </summary>
public class ZakenApiClient : ZgwBaseHttpClient, IZakenApiClient
{
    private readonly string _baseUrl;

    public ZakenApiClient(
        HttpClient httpClient,
        IZgwAuthenticationService authService,
        IOptions<ZgwConfiguration> configuration,
        ILogger<ZakenApiClient> logger)
        : base(httpClient, authService, logger)
    {
        // The trailing slash is trimmed. Request paths below start with "/", which resolves from
        // the host root of this address.
        _baseUrl = configuration.Value.ZakenApiUrl.TrimEnd('/');
        // Set here because HttpClient refuses a new BaseAddress after its first request.
        _httpClient.BaseAddress = new Uri(_baseUrl);
    }

    /// <summary>
    /// Haal lijst van zaken op; "vanaf" is inclusief, "tot" exclusief
    /// </summary>
    public async Task<ZgwPagedResponse<Zaak>> GetZakenAsync(
        string? zaaktype = null,
        string? bronorganisatie = null,
        string? identificatie = null,
        DateTime? registratiedatumVanaf = null,
        DateTime? registratiedatumTot = null,
        DateTime? startdatumVanaf = null,
        DateTime? startdatumTot = null,
        int? page = null,
        int? pageSize = null,
        CancellationToken cancellationToken = default)
    {
        // Null or empty filters are left out, so a call without arguments asks for the unfiltered
        // list.
        var queryParams = new Dictionary<string, object?>();
        if (!string.IsNullOrEmpty(zaaktype)) queryParams["zaaktype"] = zaaktype;
        if (!string.IsNullOrEmpty(bronorganisatie)) queryParams["bronorganisatie"] = bronorganisatie;
        if (!string.IsNullOrEmpty(identificatie)) queryParams["identificatie"] = identificatie;
        // Dates are sent as yyyy-MM-dd and drop the time. A Tot value at 15:00 still excludes that
        // whole day, and Vanaf and Tot one day apart select exactly one day.
        if (registratiedatumVanaf.HasValue) queryParams["registratiedatum__gte"] = registratiedatumVanaf.Value.ToString("yyyy-MM-dd");
        if (registratiedatumTot.HasValue) queryParams["registratiedatum__lt"] = registratiedatumTot.Value.ToString("yyyy-MM-dd");
        if (startdatumVanaf.HasValue) queryParams["startdatum__gte"] = startdatumVanaf.Value.ToString("yyyy-MM-dd");
        if (startdatumTot.HasValue) queryParams["startdatum__lt"] = startdatumTot.Value.ToString("yyyy-MM-dd");
        if (page.HasValue) queryParams["page"] = page.Value;
        if (pageSize.HasValue) queryParams["page_size"] = pageSize.Value;

        return await GetAsync<ZgwPagedResponse<Zaak>>($"/api/v1/zaken{BuildQueryString(queryParams)}", cancellationToken);
    }

    /// <summary>
    /// Haal specifieke zaak op
    /// </summary>
    public async Task<Zaak?> GetZaakAsync(string zaakUrl, CancellationToken cancellationToken = default)
    {
        // Only the path of the given URL is used, so its host and query give way to the configured
        // host. A relative or malformed string makes new Uri throw.
        return await GetAsync<Zaak>(new Uri(zaakUrl).AbsolutePath, cancellationToken);
    }

    /// <summary>
    /// Maak nieuwe zaak aan
    /// </summary>
    public async Task<Zaak?> CreateZaakAsync(CreateZaakRequest request, CancellationToken cancellationToken = default)
    {
        return await PostAsync<CreateZaakRequest, Zaak>("/api/v1/zaken", request, cancellationToken);
    }

    /// <summary>
    /// Werk zaak gedeeltelijk bij: alleen de gezette velden worden verstuurd
    /// </summary>
    public async Task<Zaak?> UpdateZaakAsync(string zaakUrl, UpdateZaakRequest request, CancellationToken cancellationToken = default)
    {
        // The URL is handled as in GetZaakAsync: only its path is sent.
        return await PatchAsync<UpdateZaakRequest, Zaak>(new Uri(zaakUrl).AbsolutePath, request, cancellationToken);
    }

    /// <summary>
    /// Haal lijst van statussen op
    /// </summary>
    public async Task<ZgwPagedResponse<Status>> GetStatussenAsync(string? zaak = null, string? statustype = null, int? page = null, int? pageSize = null, CancellationToken cancellationToken = default)
    {
        // Filters follow the same rule as GetZakenAsync: null or empty values are left out.
        var queryParams = new Dictionary<string, object?>();
        if (!string.IsNullOrEmpty(zaak)) queryParams["zaak"] = zaak;
        if (!string.IsNullOrEmpty(statustype)) queryParams["statustype"] = statustype;
        if (page.HasValue) queryParams["page"] = page.Value;
        if (pageSize.HasValue) queryParams["page_size"] = pageSize.Value;

        return await GetAsync<ZgwPagedResponse<Status>>($"/api/v1/statussen{BuildQueryString(queryParams)}", cancellationToken);
    }

    /// <summary>
    /// Zet een status op een zaak
    /// </summary>
    public async Task<Status?> CreateStatusAsync(CreateStatusRequest request, CancellationToken cancellationToken = default)
    {
        return await PostAsync<CreateStatusRequest, Status>("/api/v1/statussen", request, cancellationToken);
    }

    /// <summary>
    /// Haal lijst van rollen op
    /// </summary>
    public async Task<ZgwPagedResponse<Rol>> GetRollenAsync(string? zaak = null, string? betrokkeneType = null, int? page = null, int? pageSize = null, CancellationToken cancellationToken = default)
    {
        // betrokkeneType is sent under the query name betrokkene_type, and empty values are left
        // out.
        var queryParams = new Dictionary<string, object?>();
        if (!string.IsNullOrEmpty(zaak)) queryParams["zaak"] = zaak;
        if (!string.IsNullOrEmpty(betrokkeneType)) queryParams["betrokkene_type"] = betrokkeneType;
        if (page.HasValue) queryParams["page"] = page.Value;
        if (pageSize.HasValue) queryParams["page_size"] = pageSize.Value;

        return await GetAsync<ZgwPagedResponse<Rol>>($"/api/v1/rollen{BuildQueryString(queryParams)}", cancellationToken);
    }

    /// <summary>
    /// Voeg een rol toe aan een zaak
    /// </summary>
    public async Task<Rol?> CreateRolAsync(CreateRolRequest request, CancellationToken cancellationToken = default)
    {
        return await PostAsync<CreateRolRequest, Rol>("/api/v1/rollen", request, cancellationToken);
    }

    /// <summary>
    /// Haal lijst van zaak-informatieobjecten op
    /// </summary>
    public async Task<ZgwPagedResponse<ZaakInformatieObject>> GetZaakInformatieObjectenAsync(string? zaak = null, string? informatieobject = null, int? page = null, int? pageSize = null, CancellationToken cancellationToken = default)
    {
        var queryParams = new Dictionary<string, object?>();
        if (!string.IsNullOrEmpty(zaak)) queryParams["zaak"] = zaak;
        if (!string.IsNullOrEmpty(informatieobject)) queryParams["informatieobject"] = informatieobject;
        if (page.HasValue) queryParams["page"] = page.Value;
        if (pageSize.HasValue) queryParams["page_size"] = pageSize.Value;

        return await GetAsync<ZgwPagedResponse<ZaakInformatieObject>>($"/api/v1/zaakinformatieobjecten{BuildQueryString(queryParams)}", cancellationToken);
    }

    /// <summary>
    /// Koppel een informatieobject aan een zaak
    /// </summary>
    public async Task<ZaakInformatieObject?> CreateZaakInformatieObjectAsync(CreateZaakInformatieObjectRequest request, CancellationToken cancellationToken = default)
    {
        return await PostAsync<CreateZaakInformatieObjectRequest, ZaakInformatieObject>("/api/v1/zaakinformatieobjecten", request, cancellationToken);
    }
}
