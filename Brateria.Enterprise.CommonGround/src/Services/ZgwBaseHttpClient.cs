/*
 * Derived ZGW clients call the protected verb helpers, which all lead into SendAsync. SendAsync
 * adds the Authorization header and any audit headers from the authentication service, serializes
 * a body as UTF-8 JSON and sends it through the injected HttpClient. A success answer is
 * deserialized into the caller's type. An error status is logged, parsed as problem details when
 * possible and thrown as ZgwApiException.
 */
using Microsoft.Extensions.Logging;
using Brateria.Enterprise.CommonGround.Authentication;
using Brateria.Enterprise.CommonGround.Models;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.CommonGround.Services;

/// <summary>
/// Base of the ZGW API clients: sends JSON requests with the authentication and audit headers, reads
/// the JSON answer and turns an error status into a ZgwApiException.
/// </summary>
public abstract class ZgwBaseHttpClient
{
    protected readonly HttpClient _httpClient;
    protected readonly IZgwAuthenticationService _authService;
    protected readonly ILogger _logger;
    /// <summary>
    /// One instance serves request serialization, response reading and error parsing; null
    /// properties are left out of request bodies, and property names are matched ignoring case.
    /// </summary>
    protected readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    protected ZgwBaseHttpClient(HttpClient httpClient, IZgwAuthenticationService authService, ILogger logger)
    {
        _httpClient = httpClient;
        _authService = authService;
        _logger = logger;
    }

    protected Task<T?> GetAsync<T>(string path, CancellationToken cancellationToken = default) =>
        SendAsync<T>(HttpMethod.Get, path, null, cancellationToken);

    protected Task<TResponse?> PostAsync<TRequest, TResponse>(string path, TRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<TResponse>(HttpMethod.Post, path, request, cancellationToken);

    protected Task<TResponse?> PutAsync<TRequest, TResponse>(string path, TRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<TResponse>(HttpMethod.Put, path, request, cancellationToken);

    protected Task<TResponse?> PatchAsync<TRequest, TResponse>(string path, TRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<TResponse>(HttpMethod.Patch, path, request, cancellationToken);

    /// <summary>
    /// True when the API removed the resource; an error status throws like the other calls.
    /// </summary>
    protected async Task<bool> DeleteAsync(string path, CancellationToken cancellationToken = default)
    {
        // The answer body is read as an untyped object and dropped; SendAsync throws on any error
        // status, so this method returns true or throws and never returns false.
        await SendAsync<object>(HttpMethod.Delete, path, null, cancellationToken);
        return true;
    }

    /// <summary>
    /// "?a=1&amp;b=x" from the given values (escaped), or an empty string when there are none.
    /// </summary>
    protected static string BuildQueryString(Dictionary<string, object?> queryParams)
    {
        // Null values are dropped and the rest are converted with the invariant culture, so for
        // example { page = 2, status = null, q = "a b" } gives "?page=2&q=a%20b".
        var pairs = queryParams.Where(p => p.Value != null)
            .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture)!))
            .ToList();
        return pairs.Count == 0 ? string.Empty : "?" + string.Join("&", pairs);
    }

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        // The service's header text is parsed into scheme and parameter, so it must read like
        // "Scheme value"; the service is asked again for every request.
        request.Headers.Authorization = AuthenticationHeaderValue.Parse(await _authService.GetAuthenticationHeaderAsync());
        var userRepresentation = _authService.GetUserRepresentation();
        if (!string.IsNullOrEmpty(userRepresentation)) request.Headers.Add("Audit-User-Representation", userRepresentation);
        var appId = _authService.GetApplicationId();
        if (!string.IsNullOrEmpty(appId)) request.Headers.Add("Audit-User-Id", appId);
        if (body != null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body, _jsonOptions), Encoding.UTF8, "application/json");
        }

        _logger.LogDebug("{Method} {Path}", method, path);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("API request failed with status {StatusCode}: {Content}", response.StatusCode, content);
            ZgwErrorResponse? errorResponse = null;
            try
            {
                // A body that isn't JSON, an empty one included, throws JsonException here, which
                // is swallowed so the status-and-reason message below is used instead.
                errorResponse = JsonSerializer.Deserialize<ZgwErrorResponse>(content, _jsonOptions);
            }
            catch (JsonException)
            {
            }
            throw errorResponse != null
                ? new ZgwApiException($"ZGW API Error: {errorResponse.Title} - {errorResponse.Detail}", response.StatusCode, errorResponse)
                : new ZgwApiException($"API request failed with status {response.StatusCode}: {response.ReasonPhrase}", response.StatusCode, null);
        }

        // An empty or whitespace body gives default instead of a deserializer error; with T =
        // object a non-empty body comes back as an untyped JSON value.
        return string.IsNullOrWhiteSpace(content) ? default : JsonSerializer.Deserialize<T>(content, _jsonOptions);
    }
}
