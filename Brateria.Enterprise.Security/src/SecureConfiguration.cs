/*
 * Resolves configuration secrets through a shared SecretConfigurationManager and builds the
 * authentication settings that depend on them. SecureConfigurationBase wraps the manager with a
 * plain lookup, a blank-tolerant lookup over several keys, and a required lookup that throws when
 * every key is blank. SecureAuthenticationConfiguration carries non-secret defaults that
 * ApplyNestedAuthenticationConfiguration can overwrite from nested subsections, while its client
 * IDs and secrets are fetched anew on each property read.
 */
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Common;
using System;

namespace Brateria.Enterprise.Security;

/// <summary>
/// Base class for secure configuration that retrieves secrets from various sources
/// </summary>
public abstract class SecureConfigurationBase {
    /// <summary>
    /// Shared with derived classes; every secret lookup in this hierarchy goes through this one
    /// instance.
    /// </summary>
    protected readonly SecretConfigurationManager SecretManager;

    protected SecureConfigurationBase(SecretConfigurationManager secretManager) {
        SecretManager = secretManager;
    }

    /// <summary>
    /// Gets a secret from the secret manager
    /// </summary>
    /// <param name="key">The secret key</param>
    /// <param name="defaultValue">Default value if not found</param>
    /// <returns>The secret value</returns>
    protected string GetSecret(string key, string? defaultValue = null) {
        // Passes the default through unchanged; with a null default the manager throws when the
        // key has no value in any source it checks.
        return SecretManager.GetSecret(key, defaultValue);
    }

    /// <summary>
    /// Gets the first non-empty secret from a set of deployment-specific keys.
    /// </summary>
    protected string GetOptionalSecret(params string[] keys) {
        foreach (var key in keys) {
            // The empty default stops the manager from throwing for a missing key, so an absent
            // key just moves the loop on to the next one.
            var value = GetSecret(key, "");
            // Whitespace-only values are skipped as well: with keys A and B, where A holds two
            // spaces and B holds x, the result is x.
            if (!string.IsNullOrWhiteSpace(value)) {
                return value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Gets the first available secret from a set of deployment-specific keys.
    /// </summary>
    protected string GetRequiredSecret(params string[] keys) {
        // GetOptionalSecret returns either a non-blank value or an empty string, so this method
        // never returns an empty string.
        var value = GetOptionalSecret(keys);
        if (!string.IsNullOrWhiteSpace(value)) {
            return value;
        }

        // The message lists every key tried: keys A and B give Secret 'A' or 'B' not found, and a
        // single key gives just Secret 'A' not found.
        throw new InvalidOperationException($"Secret '{string.Join("' or '", keys)}' not found in any configuration source");
    }
}

/// <summary>
/// Secure authentication configuration that reads secrets from secure sources
/// </summary>
public class SecureAuthenticationConfiguration : SecureConfigurationBase {
    // Non-secret configuration values (can be in regular config)
    public string AuthenticationType { get; set; } = "AzureAd";

    public string OAuthAuthority { get; set; } = "https://login.microsoftonline.com/organizations/v2.0";
    public string[]? OAuthValidIssuers { get; set; } = Array.Empty<string>();
    public string[]? OAuthScopes { get; set; } = new string[] { "openid", "profile", "email" };
    public string OAuthAuthorizationEndpoint { get; set; } = "";
    public string OAuthTokenEndpoint { get; set; } = "";
    public string OAuthUserIdentifierClaim { get; set; } = "oid";
    public string OAuthUserNameClaim { get; set; } = "email";
    public string OAuthUserEmailClaim { get; set; } = "email";
    public string OAuthUserGroupsClaim { get; set; } = "groups";
    public string OAuthTenantIdClaim { get; set; } = "tid";
    public string OAuthTenantIdDefault { get; set; } = "SomeUniqueTenantId";

    public string AzureAdInstance { get; set; } = "https://login.microsoftonline.com/";
    public string AzureAdTenantId { get; set; } = "organizations";

    public string JwtIssuer { get; set; } = "brateria-api";
    public string JwtAudience { get; set; } = "brateria-clients";
    public string JwtKeyId { get; set; } = "current";
    public int JwtAccessTokenExpirationMinutes { get; set; } = 15;
    public int JwtRefreshTokenExpirationDays { get; set; } = 7;
    public string[]? JwtPreviousClientSecrets { get; set; } = Array.Empty<string>();

    public SecureAuthenticationConfiguration(SecretConfigurationManager secretManager)
        : base(secretManager) {
    }

    /// <summary>
    /// Gets the authentication type as enum
    /// </summary>
    public AuthenticationTypes GetAuthenticationTypeEnum() {
        // Matching is case-insensitive through lowercasing, so AzureAD and azuread both map to
        // AzureAd; a null or unrecognised type yields the enum cast of -1 rather than an
        // exception.
        return AuthenticationType?.ToLowerInvariant() switch {
            "azuread" => AuthenticationTypes.AzureAd,
            "jwttoken" => AuthenticationTypes.JwtToken,
            "oauth" => AuthenticationTypes.OAuth,
            "saml2" => AuthenticationTypes.Saml2,
            "windows" => AuthenticationTypes.Windows,
            _ => (AuthenticationTypes)(-1),
        };
    }

    // Secure properties that read from secure sources.
    public string OAuthClientId =>
        GetOptionalSecret("Authentication:OAuthProvider:ClientId");

    /// <summary>
    /// Computed on each read, so a missing client secret throws only when this property is
    /// accessed.
    /// </summary>
    public string OAuthClientSecret =>
        GetRequiredSecret("Authentication:OAuthProvider:ClientSecret");

    public string AzureAdClientId =>
        GetOptionalSecret("Authentication:AzureAd:ClientId");

    public string AzureAdClientSecret =>
        GetRequiredSecret("Authentication:AzureAd:ClientSecret");

    /// <summary>
    /// Uses the optional lookup, so an absent JWT client secret reads as an empty string.
    /// </summary>
    public string JwtClientSecret =>
        GetOptionalSecret("Authentication:JwtProvider:ClientSecret");

    /// <summary>
    /// Overlays values from the OAuthProvider, AzureAd and JwtProvider children of the given
    /// section. A missing child leaves its properties untouched, and within a present child a blank
    /// or absent value keeps the current setting, so repeated calls replace only values that are
    /// supplied.
    /// </summary>
    public void ApplyNestedAuthenticationConfiguration(IConfigurationSection authenticationSection) {
        var oauthSection = authenticationSection.GetSection("OAuthProvider");
        if (oauthSection.Exists()) {
            OAuthAuthority = ValueOrDefault(oauthSection["Authority"], OAuthAuthority);
            // A missing ValidIssuers child binds to null and keeps the existing array; a present
            // one replaces it wholesale.
            OAuthValidIssuers = oauthSection.GetSection("ValidIssuers").Get<string[]>() ?? OAuthValidIssuers;
            OAuthScopes = oauthSection.GetSection("Scopes").Get<string[]>() ?? OAuthScopes;
            OAuthAuthorizationEndpoint = ValueOrDefault(oauthSection["AuthorizationEndpoint"], OAuthAuthorizationEndpoint);
            OAuthTokenEndpoint = ValueOrDefault(oauthSection["TokenEndpoint"], OAuthTokenEndpoint);
            // The UserIdentifierClaim key is tried first; only when it is blank is the
            // UserIdentifierclaim spelling consulted, then the current value.
            OAuthUserIdentifierClaim = ValueOrDefault(oauthSection["UserIdentifierClaim"], ValueOrDefault(oauthSection["UserIdentifierclaim"], OAuthUserIdentifierClaim));
            OAuthUserNameClaim = ValueOrDefault(oauthSection["UserNameClaim"], OAuthUserNameClaim);
            OAuthUserEmailClaim = ValueOrDefault(oauthSection["UserEmailClaim"], OAuthUserEmailClaim);
            OAuthUserGroupsClaim = ValueOrDefault(oauthSection["UserGroupsClaim"], OAuthUserGroupsClaim);
            OAuthTenantIdClaim = ValueOrDefault(oauthSection["TenantIdClaim"], OAuthTenantIdClaim);
            OAuthTenantIdDefault = ValueOrDefault(oauthSection["TenantIdDefault"], OAuthTenantIdDefault);
        }

        var azureAdSection = authenticationSection.GetSection("AzureAd");
        if (azureAdSection.Exists()) {
            AzureAdInstance = ValueOrDefault(azureAdSection["Instance"], AzureAdInstance);
            AzureAdTenantId = ValueOrDefault(azureAdSection["TenantId"], AzureAdTenantId);
        }

        var jwtSection = authenticationSection.GetSection("JwtProvider");
        // The JWT subsection comes last, so returning here skips only the JWT settings.
        if (!jwtSection.Exists()) {
            return;
        }

        JwtIssuer = ValueOrDefault(jwtSection["Issuer"], JwtIssuer);
        JwtAudience = ValueOrDefault(jwtSection["Audience"], JwtAudience);
        JwtKeyId = ValueOrDefault(jwtSection["KeyId"], JwtKeyId);
        JwtPreviousClientSecrets = jwtSection.GetSection("PreviousClientSecrets").Get<string[]>() ?? JwtPreviousClientSecrets;
        // Only parse success is checked: abc keeps 15, while 0 or -5 parse and are assigned as
        // given.
        JwtAccessTokenExpirationMinutes = IntOrDefault(jwtSection["AccessTokenExpirationMinutes"], JwtAccessTokenExpirationMinutes);
        JwtRefreshTokenExpirationDays = IntOrDefault(jwtSection["RefreshTokenExpirationDays"], JwtRefreshTokenExpirationDays);
    }

    private static string ValueOrDefault(string? value, string defaultValue) {
        return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
    }

    private static int IntOrDefault(string? value, int defaultValue) {
        return int.TryParse(value, out var parsed) ? parsed : defaultValue;
    }
}
