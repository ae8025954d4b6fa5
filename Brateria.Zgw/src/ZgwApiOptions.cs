/*
 * Settings for one API: a required base address and token provider, optional audit and user
 * fields, an optional HttpClient, a two-minute default timeout and a default coordinate system.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace Brateria.Zgw;

public sealed class ZgwApiOptions
{
    public required Uri BaseUrl { get; init; }
    public required IZgwTokenProvider TokenProvider { get; init; }
    public string? AuditExplanation { get; init; }
    public string? UserId { get; init; }
    public string? UserRepresentation { get; init; }
    public HttpClient? HttpClient { get; init; }
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(2);
    public string? CoordinateSystem { get; init; } = "EPSG:4326";
}
