/*
 * Sends HTTP requests for one named ZGW API and turns most outcomes into a ZgwResult. The
 * constructor validates the options and normalizes the base URL. Resolve confines every target to
 * that base, and ExecuteAsync adds headers, applies a per-call timeout, sends, then hands the
 * response either to a caller's consume delegate or to ParseError. SendAsync is the JSON wrapper
 * over ExecuteAsync, and QueryValues builds query strings from attributed objects. Argument errors
 * from Resolve, token-provider failures and caller cancellation still surface as exceptions.
 */
using System.Collections;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brateria.Zgw;

internal sealed class ZgwTransport : IDisposable
{
    private readonly string _name;
    private readonly ZgwApiOptions _options;
    private readonly Action<ZgwDiagnostic>? _diagnostic;
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the HttpClient; Dispose releases only such clients
    /// and leaves injected ones alone.
    /// </summary>
    private readonly bool _ownsClient;
    /// <summary>
    /// Stays null when no options were given; Resolve then throws, and ExecuteAsync calls Resolve
    /// before it touches _options.
    /// </summary>
    private readonly Uri? _baseUrl;

    internal ZgwTransport(string name, ZgwApiOptions? options, Action<ZgwDiagnostic>? diagnostic)
    {
        _name = name;
        // Stored even when null; every use of _options comes after Resolve, which has already
        // thrown for an unconfigured transport.
        _options = options!;
        _diagnostic = diagnostic;
        if (options is null)
            return;
        ArgumentNullException.ThrowIfNull(options.TokenProvider, "options.TokenProvider");
        if (!options.BaseUrl.IsAbsoluteUri || options.BaseUrl.Scheme is not ("http" or "https") || options.BaseUrl.UserInfo.Length > 0 || options.BaseUrl.Query.Length > 0 || options.BaseUrl.Fragment.Length > 0)
            throw new ArgumentException("An absolute HTTP(S) API base URL without credentials, query or fragment is required.");
        // Zero, negative and over-long values are rejected up front, because this value is passed
        // to CancelAfter on each request.
        if (options.Timeout <= TimeSpan.Zero || options.Timeout.TotalMilliseconds > uint.MaxValue - 1)
            throw new ArgumentOutOfRangeException(nameof(options.Timeout));
        _baseUrl = new Uri(options.BaseUrl.AbsoluteUri.TrimEnd('/') + "/", UriKind.Absolute);
        _ownsClient = options.HttpClient is null;
        // The client's own timeout is disabled because ExecuteAsync enforces _options.Timeout
        // through a linked cancellation token.
        _http = options.HttpClient ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        // ExecuteAsync sets Authorization on every request from the token provider, so a default
        // header on the client would conflict with it.
        if (_http.DefaultRequestHeaders.Authorization is not null)
            throw new ArgumentException("Injected HttpClient must not have default Authorization headers.");
    }

    internal Uri Resolve(string path)
    {
        if (_baseUrl is null) throw new InvalidOperationException("Configure the " + _name + " API before using it.");
        Uri target = new(_baseUrl, path);
        string decodedPath = Uri.UnescapeDataString(target.AbsolutePath);
        if (target.Scheme != _baseUrl.Scheme
            || target.Authority != _baseUrl.Authority
            || target.UserInfo.Length != 0
            || target.Fragment.Length != 0
            || !target.AbsolutePath.StartsWith(_baseUrl.AbsolutePath, StringComparison.Ordinal)
            || decodedPath.Contains('\\')
            || decodedPath.Split('/').Any(s => s == "." || s == "..")
            || target.AbsolutePath.Contains("%2f", StringComparison.OrdinalIgnoreCase)
            || target.AbsolutePath.Contains("%25", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Resource URL is outside the configured API location.", nameof(path));
        return target;
    }

    /// <summary>
    /// The content factory builds a body only when one is given, and the consume delegate turns the
    /// response into T.
    /// </summary>
    internal Task<ZgwResult<T>> SendAsync<T>(
        HttpMethod method, string path, object? body, object? query, string operation, CancellationToken ct) =>
        ExecuteAsync<T>(method, path, query, operation, () => body is null ? null : new StringContent(JsonSerializer.Serialize(body, ZgwJson.Options), Encoding.UTF8, "application/json"), async (response, token) =>
        {
            // Skips body parsing for 204 responses and for ZgwEmpty, returning default for T.
            if (response.StatusCode == HttpStatusCode.NoContent || typeof(T) == typeof(ZgwEmpty)) return default!;
            using Stream stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            // A JSON literal null is treated as a malformed response; ExecuteAsync reports it as
            // InvalidResponse.
            JsonNode? node = await JsonNode.ParseAsync(stream, cancellationToken: token).ConfigureAwait(false)
                ?? throw new JsonException("The API returned null instead of a resource.");
            if (typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(ZgwPage<>))
            {
                // A bare array such as [a,b] is wrapped as {"count":2,"results":[a,b]} so it binds
                // to ZgwPage<T>; an object without a "results" array is rejected.
                if (node is JsonArray legacy) node = new JsonObject { ["count"] = legacy.Count, ["results"] = legacy.DeepClone() };
                else if (node is not JsonObject page || page["results"] is not JsonArray)
                    throw new JsonException("The API returned a collection without a results array.");
            }
            return JsonSerializer.Deserialize<T>(node, ZgwJson.Options)!;
        }, ct);

    internal async Task<ZgwResult<T>> ExecuteAsync<T>(
        HttpMethod method, string path, object? query, string operation, Func<HttpContent?> content, Func<HttpResponseMessage, CancellationToken, Task<T>> consume, CancellationToken ct, string accept = "application/json")
    {
        ct.ThrowIfCancellationRequested();
        Uri uri = Resolve(path);
        if (query is not null)
        {
            // The separator depends on whether the resolved URL already has a query. For example,
            // "zaken?page=2" plus a status filter gives "...?page=2&status=x".
            string values = QueryValues(query);
            if (values.Length > 0) uri = new Uri(uri.AbsoluteUri + (uri.Query.Length == 0 ? "?" : "&") + values, UriKind.Absolute);
        }
        using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Because the same token governs the token fetch, the send and the body reading in consume
        // or ParseError, the timeout covers the whole call.
        attempt.CancelAfter(_options.Timeout);
        // Declared before the try so the JsonException handler can still report status, version
        // and correlation id.
        int? status = null;
        string? version = null, correlation = null;
        ZgwResult<T> final;
        try
        {
            using HttpRequestMessage request = new(method, uri);
            request.Headers.Authorization = await _options.TokenProvider!.GetAuthorizationAsync(attempt.Token).ConfigureAwait(false);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
            request.Headers.TryAddWithoutValidation("Accept-Crs", _options.CoordinateSystem);
            if (_options.AuditExplanation is not null) request.Headers.Add("X-Audit-Toelichting", _options.AuditExplanation);
            if (_options.UserId is not null) request.Headers.Add("X-NLX-Request-User-Id", _options.UserId);
            if (_options.UserRepresentation is not null) request.Headers.Add("X-NLX-Request-User-Representation", _options.UserRepresentation);
            request.Content = content();
            if (request.Content is not null) request.Headers.TryAddWithoutValidation("Content-Crs", _options.CoordinateSystem);
            using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attempt.Token).ConfigureAwait(false);
            status = (int)response.StatusCode;
            version = Header(response, "API-version");
            correlation = Header(response, "X-Correlation-ID");
            // HttpClient replaces RequestMessage.RequestUri when it follows a redirect, so a
            // differing URI means a redirect happened, and the call fails even if the final status
            // was successful.
            if (response.RequestMessage?.RequestUri is Uri afterRedirect && afterRedirect != uri)
                final = ZgwResult<T>.Failure("Redirect", "Automatic redirects must be disabled on the injected HttpClient.");
            else if (response.IsSuccessStatusCode)
                final = new ZgwResult<T> { IsSuccess = true, StatusCode = status, Data = await consume(response, attempt.Token).ConfigureAwait(false), ApiVersion = version, CorrelationId = correlation };
            else
                final = new ZgwResult<T> { StatusCode = status, Error = await ParseError(response, attempt.Token).ConfigureAwait(false), ApiVersion = version, CorrelationId = correlation };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the linked timeout fired; cancellation by the caller's own token
            // is rethrown.
            final = ZgwResult<T>.Failure("Timeout", "The API request timed out; a write may already have been processed.");
        }
        catch (HttpRequestException error)
        {
            // Connection-level failures carry no status code, because no response was received.
            final = ZgwResult<T>.Failure("Transport", error.Message);
        }
        catch (IOException error)
        {
            final = ZgwResult<T>.Failure("Transport", error.Message);
        }
        catch (JsonException error)
        {
            // Unlike the transport failures, this keeps the status and headers already read from
            // the response.
            final = new ZgwResult<T> { StatusCode = status, Error = new ZgwError { Kind = "InvalidResponse", Detail = error.Message }, ApiVersion = version, CorrelationId = correlation };
        }
        // Any exception from the diagnostic callback is swallowed, so it cannot replace the
        // result.
        try { _diagnostic?.Invoke(new ZgwDiagnostic(_name, operation, final.StatusCode, final.Error?.Kind, correlation)); } catch { }
        return final;
    }

    private static string? Header(HttpResponseMessage response, string name) =>
        response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

    /// <summary>
    /// Reads at most 64 KiB of the error body and looks for problem-details fields.
    /// </summary>
    private static async Task<ZgwError> ParseError(HttpResponseMessage response, CancellationToken ct)
    {
        using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        byte[] buffer = new byte[65_536];
        int length = 0;
        while (length < buffer.Length)
        {
            // ReadAsync may return fewer bytes than requested, so the loop continues until the
            // buffer is full or the stream ends.
            int read = await stream.ReadAsync(buffer.AsMemory(length), ct).ConfigureAwait(false);
            if (read == 0) break;
            length += read;
        }
        string body = Encoding.UTF8.GetString(buffer, 0, length);
        JsonNode? details = null;
        // A body that is not JSON leaves details null, and Detail then falls back to the raw text
        // or, for an empty body, the reason phrase.
        try { details = JsonNode.Parse(body); } catch (JsonException) { }
        JsonObject? obj = details as JsonObject;
        List<ZgwFieldError> fields = [];
        if (obj?["invalidParams"] is JsonArray invalid)
            foreach (var item in invalid.OfType<JsonObject>()) fields.Add(new ZgwFieldError(Text(item, "name"), Text(item, "code"), Text(item, "reason")));
        // Without "invalidParams", each array-valued property becomes a field error. For example,
        // {"email":["required"]} yields name "email", no code, and reason ["required"] as JSON
        // text.
        if (obj is not null && NotDrfValidation(obj))
            foreach (var item in obj.Where(p => p.Value is JsonArray)) fields.Add(new ZgwFieldError(item.Key, null, item.Value!.ToJsonString()));
        return new ZgwError
        {
            Type = Text(obj, "type"), Code = Text(obj, "code"), Title = Text(obj, "title"),
            Detail = Text(obj, "detail") ?? (string.IsNullOrWhiteSpace(body) ? response.ReasonPhrase : body), Instance = Text(obj, "instance"), Fields = fields, Details = details
        };
    }

    /// <summary>
    /// Uses only properties marked ZgwQueryAttribute with non-null values, and treats strings as
    /// scalars even though they are enumerable. With name "status" and values a and b, Explode
    /// gives "status=a&amp;status=b"; otherwise the result is "status=a%2Cb". An empty collection
    /// gives "status=" without Explode and nothing with it.
    /// </summary>
    internal static string QueryValues(object query)
    {
        List<string> result = [];
        foreach (PropertyInfo property in query.GetType().GetProperties())
        {
            ZgwQueryAttribute? attr = property.GetCustomAttribute<ZgwQueryAttribute>();
            object? value = property.GetValue(query);
            if (attr is null || value is null) continue;
            string[] values = value is IEnumerable enumerable && value is not string ? enumerable.Cast<object>().Select(Format).ToArray() : [Format(value)];
            foreach (string item in attr.Explode ? values : new[] { string.Join(",", values) })
                result.Add(Uri.EscapeDataString(attr.Name) + "=" + Uri.EscapeDataString(item));
        }
        return string.Join("&", result);
    }

    /// <summary>
    /// Formats with the invariant culture so output does not depend on locale. Booleans become
    /// lowercase, DateOnly becomes yyyy-MM-dd, and DateTimeOffset uses the round-trip "O" pattern.
    /// </summary>
    private static string Format(object value) => value switch
    {
        bool b => b ? "true" : "false",
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        DateTimeOffset o => o.ToString("O", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
    };

    public void Dispose()
    {
        if (_ownsClient) _http?.Dispose();
    }

    /// <summary>
    /// Returns null when the object or key is missing. A string value comes back unquoted, while an
    /// object or array comes back as JSON text.
    /// </summary>
    internal static string? Text(JsonObject? o, string name) => o?[name]?.ToString();
    internal static bool NotDrfValidation(JsonObject o) => !o.ContainsKey("invalidParams");
}
