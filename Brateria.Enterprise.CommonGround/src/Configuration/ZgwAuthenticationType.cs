namespace Brateria.Enterprise.CommonGround.Configuration;

/// <summary>
/// ZGW API authentication types
/// </summary>
public enum ZgwAuthenticationType
{
    /// <summary>
    /// JWT based authentication (recommended for most ZGW implementations)
    /// </summary>
    JWT,

    /// <summary>
    /// API Key authentication
    /// </summary>
    ApiKey
}
