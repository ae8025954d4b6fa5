namespace Brateria.Enterprise.CommonGround.Configuration;

/// <summary>
/// Authentication configuration for ZGW APIs
/// </summary>
public class ZgwAuthenticationConfiguration
{
    /// <summary>
    /// Authentication type (JWT, ApiKey, etc.)
    /// </summary>
    public ZgwAuthenticationType Type { get; set; }

    /// <summary>
    /// Client ID for JWT authentication
    /// </summary>
    public string ClientId { get; set; } = string.Empty;

    /// <summary>
    /// Secret for JWT authentication
    /// </summary>
    public string Secret { get; set; } = string.Empty;

    /// <summary>
    /// API Key for simple authentication
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// API Key header name (default: Authorization)
    /// </summary>
    public string ApiKeyHeaderName { get; set; } = "Authorization";

    /// <summary>
    /// User representation for audit logging
    /// </summary>
    public string UserRepresentation { get; set; } = string.Empty;

    /// <summary>
    /// Application ID for audit logging
    /// </summary>
    public string ApplicationId { get; set; } = string.Empty;
}
