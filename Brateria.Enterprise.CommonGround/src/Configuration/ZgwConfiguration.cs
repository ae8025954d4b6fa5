namespace Brateria.Enterprise.CommonGround.Configuration;

/// <summary>
/// Configuration settings for ZGW API clients
/// </summary>
public class ZgwConfiguration
{
    /// <summary>
    /// These settings are read from a configuration section with this key. The URL properties
    /// default to empty strings rather than null, so an unset endpoint appears as an empty base
    /// URL.
    /// </summary>
    public const string SectionName = "ZgwConfiguration";

    /// <summary>
    /// Base URL for Catalogi API
    /// </summary>
    public string CatalogiApiUrl { get; set; } = string.Empty;

    /// <summary>
    /// Base URL for Documenten API  
    /// </summary>
    public string DocumentenApiUrl { get; set; } = string.Empty;

    /// <summary>
    /// Base URL for Zaken API
    /// </summary>
    public string ZakenApiUrl { get; set; } = string.Empty;

    /// <summary>
    /// Authentication configuration
    /// </summary>
    public ZgwAuthenticationConfiguration Authentication { get; set; } = new();

    /// <summary>
    /// HTTP client timeout in seconds
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Maximum number of retry attempts for failed requests
    /// </summary>
    public int MaxRetryAttempts { get; set; } = 3;
}
