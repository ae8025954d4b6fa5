using System.Net.Http.Headers;

namespace Brateria.Zgw;

/// <summary>
/// Provides authorization headers for ZGW API calls.
/// </summary>
public interface IZgwTokenProvider
{
    /// <summary>
    /// May return null, meaning the request is sent without an Authorization header.
    /// </summary>
    ValueTask<AuthenticationHeaderValue?> GetAuthorizationAsync(CancellationToken cancellationToken = default);
}
