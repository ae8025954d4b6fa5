namespace Brateria.Enterprise.Security;

/// <summary>
/// Secure configuration for DossierManager authentication and integration
/// </summary>
public class DossierManagerAuthenticationConfiguration : SecureConfigurationBase {
    public DossierManagerAuthenticationConfiguration(SecretConfigurationManager secretManager)
        : base(secretManager) {
    }

    // Azure AD Configuration
    public string AzureAdInstance { get; set; } = "https://login.microsoftonline.com/";
    public string AzureAdTenantId { get; set; } = "organizations";
    public string AzureAdScope { get; set; } = "";

    // Azure AD Secrets (loaded securely)
    public string AzureAdClientId => GetSecret("Authentication:AzureAd:ClientId", "");

    /// <summary>
    /// Unlike the Portal class, this passes no default, so a missing secret throws
    /// InvalidOperationException from the manager. ClientId and ApiKey pass "" and yield an empty
    /// string instead.
    /// </summary>
    public string AzureAdClientSecret => GetSecret("Authentication:AzureAd:ClientSecret");

    // JWT Configuration
    public string InternalJwtIssuer { get; set; } = "dossiersmanager-api.example";
    public string InternalJwtAudience { get; set; } = "dossiermanager.example";

    // JWT Secrets (loaded securely)
    public string InternalJwtSecretKey => GetSecret("Authentication:InternalJwt:SecretKey");

    // DossierManager Portal URLs
    public string DossierManagerPortalUrl { get; set; } = "";
    public string DossierManagerApiUrl { get; set; } = "";

    /// <summary>
    /// API key for authenticating DossierManager requests.
    /// </summary>
    public string DossierManagerApiKey => GetSecret("DossierManager:ApiKey", "");
}
