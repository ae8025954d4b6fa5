namespace Brateria.Enterprise.CommonGround.Authentication;

/// <summary>
/// Service for handling ZGW API authentication
/// </summary>
public interface IZgwAuthenticationService
{
    /// <summary>
    /// Get authentication header for ZGW API requests
    /// </summary>
    /// <returns>Authentication header value</returns>
    Task<string> GetAuthenticationHeaderAsync();

    /// <summary>
    /// Get user representation for audit logging
    /// </summary>
    /// <returns>User representation</returns>
    string GetUserRepresentation();

    /// <summary>
    /// Get application ID for audit logging
    /// </summary>
    /// <returns>Application ID</returns>
    string GetApplicationId();
}
