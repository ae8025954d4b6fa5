/*
 * Reads and writes documents through the ZGW Documenten API: information objects, their links to
 * other objects, their usage rights, locking, and binary content. Most methods either build a
 * query from the supplied filters or strip a full resource URL to its path. They then call the
 * inherited GetAsync, PostAsync, PutAsync or DeleteAsync. Download and upload call the HttpClient
 * directly instead. They first call SetAuthenticationHeaderAsync to put the bearer token and audit
 * headers on the client's default headers. Non-success responses go to HandleErrorResponseAsync,
 * which turns them into a ZgwApiException. Any exception in those two methods is logged with the
 * caller's URL and rethrown.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Brateria.Enterprise.CommonGround.Authentication;
using Brateria.Enterprise.CommonGround.Configuration;
using Brateria.Enterprise.CommonGround.Models;
using Brateria.Enterprise.CommonGround.Models.Documenten;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Brateria.Enterprise.CommonGround.Services;

/// <summary>
/// Client voor ZGW Documenten API
/// </summary>
public class DocumentenApiClient : ZgwBaseHttpClient, IDocumentenApiClient
{
    /// <summary>
    /// Configured Documenten API URL with trailing slashes removed, assigned once in the
    /// constructor.
    /// </summary>
    private readonly string _baseUrl;

    public DocumentenApiClient(
        HttpClient httpClient,
        IZgwAuthenticationService authService,
        IOptions<ZgwConfiguration> configuration,
        ILogger<DocumentenApiClient> logger)
        : base(httpClient, authService, logger)
    {
        _baseUrl = configuration.Value.DocumentenApiUrl.TrimEnd('/');
        // Sets the base address on the shared HttpClient; throws if the trimmed configuration
        // value is not an absolute URI.
        _httpClient.BaseAddress = new Uri(_baseUrl);
    }

    /// <summary>
    /// Haal lijst van enkelvoudige informatieobjecten op
    /// </summary>
    public async Task<ZgwPagedResponse<EnkelvoudigInformatieObject>> GetEnkelvoudigeInformatieObjectenAsync(
        string? bronorganisatie = null,
        string? informatieobjecttype = null,
        int? page = null,
        int? pageSize = null,
        CancellationToken cancellationToken = default)
    {
        // Empty or null filters are skipped, so calling with no arguments requests the unfiltered
        // first page.
        var queryParams = new Dictionary<string, object?>();
        if (!string.IsNullOrEmpty(bronorganisatie)) queryParams["bronorganisatie"] = bronorganisatie;
        if (!string.IsNullOrEmpty(informatieobjecttype)) queryParams["informatieobjecttype"] = informatieobjecttype;
        if (page.HasValue) queryParams["page"] = page.Value;
        if (pageSize.HasValue) queryParams["page_size"] = pageSize.Value;

        var queryString = BuildQueryString(queryParams);
        return await GetAsync<ZgwPagedResponse<EnkelvoudigInformatieObject>>($"/api/v1/enkelvoudiginformatieobjecten{queryString}", cancellationToken);
    }

    /// <summary>
    /// Haal specifiek enkelvoudig informatieobject op
    /// </summary>
    public async Task<EnkelvoudigInformatieObject> GetEnkelvoudigInformatieObjectAsync(string informatieObjectUrl, CancellationToken cancellationToken = default)
    {
        // Only the path of the passed URL is used; its host is replaced by the configured base
        // address.
        var uri = new Uri(informatieObjectUrl);
        var path = uri.AbsolutePath;
        return await GetAsync<EnkelvoudigInformatieObject>(path, cancellationToken);
    }

    /// <summary>
    /// Maak nieuw enkelvoudig informatieobject aan
    /// </summary>
    public async Task<EnkelvoudigInformatieObject> CreateEnkelvoudigInformatieObjectAsync(
        CreateEnkelvoudigInformatieObjectRequest request,
        CancellationToken cancellationToken = default)
    {
        return await PostAsync<CreateEnkelvoudigInformatieObjectRequest, EnkelvoudigInformatieObject>(
            "/api/v1/enkelvoudiginformatieobjecten", request, cancellationToken);
    }

    /// <summary>
    /// Update bestaand enkelvoudig informatieobject
    /// </summary>
    public async Task<EnkelvoudigInformatieObject> UpdateEnkelvoudigInformatieObjectAsync(
        string informatieObjectUrl,
        UpdateEnkelvoudigInformatieObjectRequest request,
        CancellationToken cancellationToken = default)
    {
        var uri = new Uri(informatieObjectUrl);
        var path = uri.AbsolutePath;
        // The whole request object is sent with PUT to the object's own path, resolved against the
        // base address as in the other by-URL methods.
        return await PutAsync<UpdateEnkelvoudigInformatieObjectRequest, EnkelvoudigInformatieObject>(path, request, cancellationToken);
    }

    /// <summary>
    /// Verwijder enkelvoudig informatieobject
    /// </summary>
    public async Task<bool> DeleteEnkelvoudigInformatieObjectAsync(string informatieObjectUrl, CancellationToken cancellationToken = default)
    {
        var uri = new Uri(informatieObjectUrl);
        var path = uri.AbsolutePath;
        // The boolean result comes straight from the inherited DeleteAsync.
        return await DeleteAsync(path, cancellationToken);
    }

    /// <summary>
    /// Download content van informatieobject
    /// </summary>
    public async Task<byte[]?> DownloadInformatieObjectContentAsync(string informatieObjectUrl, CancellationToken cancellationToken = default)
    {
        // The try covers header setup, URL parsing, the request and the error handling. An
        // exception from any of them is logged with the caller's original URL and rethrown
        // unchanged.
        try
        {
            // Needed because this method uses _httpClient directly rather than an inherited
            // helper. Without it the request would carry whatever Authorization header the client
            // last held, or none.
            await SetAuthenticationHeaderAsync();
            
            var uri = new Uri(informatieObjectUrl);
            // The download endpoint is a sub-path of the object: a path of
            // /api/v1/enkelvoudiginformatieobjecten/{id} becomes
            // /api/v1/enkelvoudiginformatieobjecten/{id}/download.
            var downloadPath = uri.AbsolutePath + "/download";
            
            _logger.LogDebug("Downloading content from {Url}", downloadPath);
            
            var response = await _httpClient.GetAsync(downloadPath, cancellationToken);
            
            if (response.IsSuccessStatusCode)
            {
                // The whole body is buffered into one array, so memory use grows with the document
                // size.
                return await response.Content.ReadAsByteArrayAsync(cancellationToken);
            }
            
            // HandleErrorResponseAsync throws for every non-success status, so the failure reaches
            // the catch below, where it is logged again with the caller's URL.
            await HandleErrorResponseAsync(response);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error occurred while downloading content from {Url}", informatieObjectUrl);
            throw;
        }
    }

    /// <summary>
    /// Upload content naar informatieobject
    /// </summary>
    public async Task<EnkelvoudigInformatieObject?> UploadInformatieObjectContentAsync(
        string informatieObjectUrl,
        byte[] content,
        string? fileName = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // As with download, the direct HttpClient call needs the authorization and audit
            // headers set first.
            await SetAuthenticationHeaderAsync();
            
            var uri = new Uri(informatieObjectUrl);
            var uploadPath = uri.AbsolutePath ?? string.Empty;
            
            // Both contents are disposed when the method exits, which is after the response has
            // been received.
            using var formContent = new MultipartFormDataContent();
            using var fileContent = new ByteArrayContent(content);
            
            // With a file name, the part's Content-Disposition is set to form-data named inhoud
            // and carries that file name. Without one, no file name is sent.
            if (!string.IsNullOrEmpty(fileName))
            {
                fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                {
                    Name = "inhoud",
                    FileName = fileName
                };
            }
            
            // The file bytes are the only form part, under the field name inhoud.
            formContent.Add(fileContent, "inhoud");
            
            _logger.LogDebug("Uploading content to {Url}", uploadPath);
            
            // Content goes with PUT as multipart/form-data to the object's own path, not to a
            // sub-path as download does.
            var response = await _httpClient.PutAsync(uploadPath, formContent, cancellationToken);
            
            if (response.IsSuccessStatusCode)
            {
                var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
                // The result is null if the body is the JSON literal null; other unparsable bodies
                // throw a JsonException that is logged and rethrown.
                return JsonSerializer.Deserialize<EnkelvoudigInformatieObject>(jsonContent, _jsonOptions);
            }
            
            await HandleErrorResponseAsync(response);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error occurred while uploading content to {Url}", informatieObjectUrl);
            throw;
        }
    }

    /// <summary>
    /// Lock informatieobject
    /// </summary>
    public async Task<EnkelvoudigInformatieObject> LockInformatieObjectAsync(string informatieObjectUrl, CancellationToken cancellationToken = default)
    {
        var uri = new Uri(informatieObjectUrl);
        // Lock is a sub-path of the object: /api/v1/enkelvoudiginformatieobjecten/{id} becomes
        // /api/v1/enkelvoudiginformatieobjecten/{id}/lock.
        var lockPath = uri.AbsolutePath + "/lock";
        
        // PostAsync takes a body argument, so an empty anonymous object is passed; it serializes
        // to {}.
        return await PostAsync<object, EnkelvoudigInformatieObject>(lockPath, new { }, cancellationToken);
    }

    /// <summary>
    /// Unlock informatieobject
    /// </summary>
    public async Task<EnkelvoudigInformatieObject> UnlockInformatieObjectAsync(string informatieObjectUrl, CancellationToken cancellationToken = default)
    {
        var uri = new Uri(informatieObjectUrl);
        // Same pattern as locking, with /unlock appended to the object's path and an empty object
        // posted.
        var unlockPath = uri.AbsolutePath + "/unlock";
        
        return await PostAsync<object, EnkelvoudigInformatieObject>(unlockPath, new { }, cancellationToken);
    }

    /// <summary>
    /// Haal lijst van object-informatieobjecten op
    /// </summary>
    public async Task<ZgwPagedResponse<ObjectInformatieObject>> GetObjectInformatieObjectenAsync(
        string? informatieobject = null,
        string? objectType = null,
        int? page = null,
        int? pageSize = null,
        CancellationToken cancellationToken = default)
    {
        var queryParams = new Dictionary<string, object?>();
        if (!string.IsNullOrEmpty(informatieobject)) queryParams["informatieobject"] = informatieobject;
        // The query key is object_type, in snake_case, while the C# parameter is objectType.
        if (!string.IsNullOrEmpty(objectType)) queryParams["object_type"] = objectType;
        if (page.HasValue) queryParams["page"] = page.Value;
        if (pageSize.HasValue) queryParams["page_size"] = pageSize.Value;

        var queryString = BuildQueryString(queryParams);
        return await GetAsync<ZgwPagedResponse<ObjectInformatieObject>>($"/api/v1/objectinformatieobjecten{queryString}", cancellationToken);
    }

    /// <summary>
    /// Create informatieobject-object relatie
    /// </summary>
    public async Task<ObjectInformatieObject> CreateObjectInformatieObjectAsync(
        CreateObjectInformatieObjectRequest request,
        CancellationToken cancellationToken = default)
    {
        // The relation is posted to the collection path, not to the information object's own URL.
        return await PostAsync<CreateObjectInformatieObjectRequest, ObjectInformatieObject>(
            "/api/v1/objectinformatieobjecten", request, cancellationToken);
    }

    /// <summary>
    /// Haal lijst van gebruiksrechten op
    /// </summary>
    public async Task<ZgwPagedResponse<Gebruiksrechten>> GetGebruiksrechtenAsync(
        string? informatieobject = null,
        int? page = null,
        int? pageSize = null,
        CancellationToken cancellationToken = default)
    {
        var queryParams = new Dictionary<string, object?>();
        // An empty informatieobject filter is treated as omitted, returning usage rights for all
        // objects the server lists.
        if (!string.IsNullOrEmpty(informatieobject)) queryParams["informatieobject"] = informatieobject;
        if (page.HasValue) queryParams["page"] = page.Value;
        if (pageSize.HasValue) queryParams["page_size"] = pageSize.Value;

        var queryString = BuildQueryString(queryParams);
        return await GetAsync<ZgwPagedResponse<Gebruiksrechten>>($"/api/v1/gebruiksrechten{queryString}", cancellationToken);
    }

    /// <summary>
    /// Create gebruiksrechten
    /// </summary>
    public async Task<Gebruiksrechten> CreateGebruiksrechtenAsync(
        CreateGebruiksrechtenRequest request,
        CancellationToken cancellationToken = default)
    {
        return await PostAsync<CreateGebruiksrechtenRequest, Gebruiksrechten>(
            "/api/v1/gebruiksrechten", request, cancellationToken);
    }

    /// <summary>
    /// Prepares the shared HttpClient for a direct request. It fetches the header value from the
    /// auth service, strips a Bearer prefix and sets it as a Bearer Authorization header. It then
    /// sets the two audit headers when the auth service supplies values. These live in
    /// DefaultRequestHeaders, so they apply to every later request through this client.
    /// </summary>
    private async Task SetAuthenticationHeaderAsync()
    {
        var authHeader = await _authService.GetAuthenticationHeaderAsync();
        
        // Replace removes the Bearer prefix so the header is not sent as Bearer Bearer; a value
        // without the prefix passes through unchanged.
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authHeader.Replace("Bearer ", ""));
        
        var userRepresentation = _authService.GetUserRepresentation();
        // When the representation is null or empty, a value set by an earlier call stays on the
        // client.
        if (!string.IsNullOrEmpty(userRepresentation))
        {
            // Remove before Add keeps a single value; Add alone would append another value on each
            // call.
            _httpClient.DefaultRequestHeaders.Remove("Audit-User-Representation");
            _httpClient.DefaultRequestHeaders.Add("Audit-User-Representation", userRepresentation);
        }

        var appId = _authService.GetApplicationId();
        // As with the representation, an empty application id leaves any earlier Audit-User-Id in
        // place.
        if (!string.IsNullOrEmpty(appId))
        {
            _httpClient.DefaultRequestHeaders.Remove("Audit-User-Id");
            _httpClient.DefaultRequestHeaders.Add("Audit-User-Id", appId);
        }
    }

    /// <summary>
    /// Always throws after reading and logging the response body. If the body parses to a ZGW error
    /// object, the ZgwApiException carries its title, detail and the object. If the body is not
    /// valid JSON, for example empty, or parses to null, a generic ZgwApiException with the status
    /// code and reason phrase is thrown.
    /// </summary>
    private async Task HandleErrorResponseAsync(HttpResponseMessage response)
    {
        var content = await response.Content.ReadAsStringAsync();
        _logger.LogError("API request failed with status {StatusCode}: {Content}", response.StatusCode, content);

        try
        {
            var errorResponse = JsonSerializer.Deserialize<ZgwErrorResponse>(content, _jsonOptions);
            if (errorResponse != null)
            {
                // For a Title of Not Found and a Detail of No object, the message reads ZGW API
                // Error: Not Found - No object.
                var message = $"ZGW API Error: {errorResponse.Title} - {errorResponse.Detail}";
                throw new ZgwApiException(message, response.StatusCode, errorResponse);
            }
        }
        catch (JsonException)
        {
            // Fallback naar generieke error als JSON parsing faalt
        }

        // Reached when the body is not valid JSON or parses to null; the exception carries no
        // error object.
        var genericMessage = $"API request failed with status {response.StatusCode}: {response.ReasonPhrase}";
        throw new ZgwApiException(genericMessage, response.StatusCode, null);
    }
}
