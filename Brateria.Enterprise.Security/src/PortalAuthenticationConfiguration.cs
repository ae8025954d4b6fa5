/*
 * Holds the portal's sign-in settings for OAuth, Azure AD and SAML2 as plain settable properties
 * with defaults and read-only secret properties. The settable ones keep their initial values until
 * something assigns them. The secret ones call the base class helpers on every read, so each
 * access goes back through the SecretConfigurationManager given to the constructor. Client IDs
 * resolve to an empty string when absent, while reading either client secret throws
 * InvalidOperationException if no non-blank value is found.
 */
using System;

namespace Brateria.Enterprise.Security;

/// <summary>
/// Secure configuration for Portal authentication
/// </summary>
public class PortalAuthenticationConfiguration : SecureConfigurationBase {
    public PortalAuthenticationConfiguration(SecretConfigurationManager secretManager)
        : base(secretManager) {
    }

    // Authentication Type
    public string AuthenticationType { get; set; } = "AzureAd";

    // OAuth Configuration
    public string OAuthAuthority { get; set; } = "https://login.microsoftonline.com/organizations/v2.0";
    /// <summary>
    /// Both arrays are nullable, so a null assigned here stays null; the defaults are an empty
    /// issuer list and three OpenID Connect scopes.
    /// </summary>
    public string[]? OAuthValidIssuers { get; set; } = Array.Empty<string>();
    public string[]? OAuthScopes { get; set; } = new string[] { "openid", "profile", "email" };

    // OAuth Secrets (loaded securely)
    public string OAuthClientId => GetOptionalSecret("Authentication:OAuthProvider:ClientId");

    /// <summary>
    /// Evaluated lazily, so a missing value throws only at the moment this property is read, not
    /// when the object is built.
    /// </summary>
    public string OAuthClientSecret => GetRequiredSecret("Authentication:OAuthProvider:ClientSecret");

    // OAuth Claim Mappings
    public string OAuthUserIdentifierClaim { get; set; } = "oid";
    /// <summary>
    /// Name and email both default to the email claim, so both come from the same token value
    /// unless one is reassigned.
    /// </summary>
    public string OAuthUserNameClaim { get; set; } = "email";
    public string OAuthUserEmailClaim { get; set; } = "email";
    public string OAuthUserGroupsClaim { get; set; } = "groups";
    public string OAuthTenantIdClaim { get; set; } = "tid";
    public string OAuthTenantIdDefault { get; set; } = "SomeUniqueTenantId";

    // OAuth callback and logout
    public string OAuthCallbackPath { get; set; } = "/signin-oauth";
    public string OAuthLogoutUri { get; set; } = "https://login.microsoftonline.com/common/oauth2/v2.0/logout";

    // Azure AD Configuration
    public string AzureAdInstance { get; set; } = "https://login.microsoftonline.com/";
    public string AzureAdTenantId { get; set; } = "organizations";
    public string AzureAdCallbackPath { get; set; } = "/signin-oidc";

    // Azure AD Secrets (loaded securely)
    public string AzureAdClientId => GetOptionalSecret("Authentication:AzureAd:ClientId");

    public string AzureAdClientSecret => GetRequiredSecret("Authentication:AzureAd:ClientSecret");

    // SAML2 Configuration (if needed)
    public string Saml2IdPMetadata { get; set; } = "";
    public string Saml2Issuer { get; set; } = "";
    public string Saml2SingleSignOnDestination { get; set; } = "";
    public string Saml2SingleLogoutDestination { get; set; } = "";
    public string Saml2SignatureAlgorithm { get; set; } = "";
    public string Saml2CertificateValidationMode { get; set; } = "ChainTrust";
    public string Saml2RevocationMode { get; set; } = "NoCheck";

    // SAML2 Claim Mappings
    public string Saml2UserIdentifierClaim { get; set; } = "";
    public string Saml2UserNameClaim { get; set; } = "";
    public string Saml2UserEmailClaim { get; set; } = "";
    public string Saml2UserGroupsClaim { get; set; } = "";
    public string Saml2TenantIdClaim { get; set; } = "";
    public string Saml2TenantIdDefault { get; set; } = "";
}
