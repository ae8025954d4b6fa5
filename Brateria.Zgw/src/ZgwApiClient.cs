namespace Brateria.Zgw;

/// <summary>Base for typed ZGW API clients. Every operation is available asynchronously and synchronously.</summary>
public abstract class ZgwApiClient
{
    private protected ZgwTransport Transport { get; }

    private protected ZgwApiClient(ZgwTransport transport) => Transport = transport;

    /// <summary>Reads a trusted ZGW next-page URL from a previous response.</summary>
    public Task<ZgwResult<ZgwPage<T>>> NextPageAsync<T>(string url, CancellationToken cancellationToken = default) =>
        Transport.SendAsync<ZgwPage<T>>(HttpMethod.Get, url, null, null, "NextPage", cancellationToken);

    /// <summary>Synchronously reads a trusted ZGW next-page URL.</summary>
    public ZgwResult<ZgwPage<T>> NextPage<T>(string url, CancellationToken cancellationToken = default) =>
        ZgwSync.Run(() => NextPageAsync<T>(url, cancellationToken));

    /// <summary>Reads resource detail from a trusted hyperlink below the selected API; see <see cref="ZgwApiOptions.BaseUrl"/>.</summary>
    public Task<ZgwResult<T>> GetByUrlAsync<T>(string url, CancellationToken cancellationToken = default) =>
        Transport.SendAsync<T>(HttpMethod.Get, url, null, null, "GetByUrl", cancellationToken);

    /// <summary>Synchronously reads resource detail from a trusted hyperlink below the selected API.</summary>
    public ZgwResult<T> GetByUrl<T>(string url, CancellationToken cancellationToken = default) =>
        ZgwSync.Run(() => GetByUrlAsync<T>(url, cancellationToken));

    /// <summary>
    /// Escapes one identifier for use as a single path segment; characters that could change the
    /// path, query or fragment are refused rather than escaped.
    /// </summary>
    private protected static string Segment(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // "%" is refused so a pre-escaped value cannot decode into a separator after Resolve.
        if (value.IndexOfAny(['/', '\\', '?', '#', '%']) >= 0 || value is "." or "..") throw new ArgumentException("Supply the identifier, not a URL. Use GetByUrl to follow a resource URL.", nameof(value));
        return Uri.EscapeDataString(value);
    }
}
