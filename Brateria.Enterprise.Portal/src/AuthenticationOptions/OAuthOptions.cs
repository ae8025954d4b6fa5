/*
 * Plain settable properties hold the provider settings; whatever configuration leaves unset stays
 * null or false, apart from the members given defaults below.
 */
namespace Brateria.Enterprise.Portal.AuthenticationOptions;

/// <summary>
/// "Authentication:OAuthProvider": a generic OAuth 2.0 or OpenID Connect provider.
/// </summary>
public class OAuthOptions
{
    /// <summary>
    /// Left unset, Protocol is Oidc, the enum's zero value.
    /// </summary>
    public OAuthProtocol Protocol { get; set; }

    public string? Authority { get; set; }

    public string? MetadataAddress { get; set; }

    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }

    public string? CallbackPath { get; set; }

    public string? ResponseType { get; set; }

    public bool UsePkce { get; set; }

    /// <summary>
    /// Defaults to true, unlike UsePkce.
    /// </summary>
    public bool RequireHttpsMetadata { get; set; } = true;

    /// <summary>
    /// Starts empty rather than null, so code reading it needs no null check.
    /// </summary>
    public List<string> Scopes { get; set; } = new List<string>();

    public string[]? ValidIssuers { get; set; }

    public string? AuthorizationEndpoint { get; set; }

    public string? TokenEndpoint { get; set; }

    public string? UserInformationEndpoint { get; set; }

    /// <summary>
    /// Each user field pairs a claim name with a JSON path, and either may be null.
    /// </summary>
    public string? UserIdentifierClaim { get; set; }

    public string? UserIdentifierJsonPath { get; set; }

    public string? UserNameClaim { get; set; }

    public string? UserNameJsonPath { get; set; }

    public string? UserEmailClaim { get; set; }

    public string? UserEmailJsonPath { get; set; }

    public string? TenantIdClaim { get; set; }

    public string? TenantIdJsonPath { get; set; }

    public string? UserGroupsClaim { get; set; }

    public string? UserGroupsJsonPath { get; set; }
}
