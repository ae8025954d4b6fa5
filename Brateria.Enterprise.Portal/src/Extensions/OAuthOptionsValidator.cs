/*
 * Prepares and checks the OAuth settings before handlers are registered: ApplyDefaults fills in
 * scopes, and Validate throws InvalidOperationException naming the first missing configuration
 * key. ApplyDefaults must run first because it guarantees a non-null Scopes list.
 */
using Brateria.Enterprise.Portal.AuthenticationOptions;

namespace Brateria.Enterprise.Portal.Extensions;

internal static class OAuthOptionsValidator
{
    public static void ApplyDefaults(OAuthOptions options)
    {
        options.Scopes ??= new List<string>();
        // Only OIDC gets default scopes; for OAuth2 the list stays as configured, possibly empty.
        if (options.Protocol != OAuthProtocol.Oidc)
        {
            return;
        }

        if (options.Scopes.Count == 0)
        {
            options.Scopes.Add("openid");
            options.Scopes.Add("profile");
            options.Scopes.Add("email");
            return;
        }

        // The casing-insensitive check prepends openid only when absent, so [api] becomes [openid,
        // api], [OpenID, api] is left alone, and an empty list has already become [openid,
        // profile, email].
        if (!options.Scopes.Contains("openid", StringComparer.OrdinalIgnoreCase))
        {
            options.Scopes.Insert(0, "openid");
        }
    }

    public static void Validate(OAuthOptions? options)
    {
        if (options == null)
        {
            throw new InvalidOperationException("Authentication:OAuthProvider section is required when AuthenticationType is OAuth.");
        }

        RequireValue(options.ClientId, "Authentication:OAuthProvider:ClientId");
        RequireValue(options.CallbackPath, "Authentication:OAuthProvider:CallbackPath");

        // OAuth2 needs every endpoint and claim name spelled out, while OIDC needs only a
        // discovery source.
        switch (options.Protocol)
        {
            case OAuthProtocol.OAuth2:
                RequireValue(options.AuthorizationEndpoint, "Authentication:OAuthProvider:AuthorizationEndpoint");
                RequireValue(options.TokenEndpoint, "Authentication:OAuthProvider:TokenEndpoint");
                RequireValue(options.UserInformationEndpoint, "Authentication:OAuthProvider:UserInformationEndpoint");
                RequireValue(options.UserIdentifierClaim, "Authentication:OAuthProvider:UserIdentifierClaim");
                RequireValue(options.UserNameClaim, "Authentication:OAuthProvider:UserNameClaim");
                RequireValue(options.UserEmailClaim, "Authentication:OAuthProvider:UserEmailClaim");
                break;
            case OAuthProtocol.Oidc:
                if (string.IsNullOrWhiteSpace(options.Authority) &&
                    string.IsNullOrWhiteSpace(options.MetadataAddress))
                {
                    throw new InvalidOperationException("Authentication:OAuthProvider:Authority or Authentication:OAuthProvider:MetadataAddress is required for OIDC.");
                }
                break;
            // Also catches an enum value outside the defined members, such as a cast integer.
            default:
                throw new InvalidOperationException($"Unsupported OAuth protocol: {options.Protocol}");
        }
    }

    private static void RequireValue(string? value, string key)
    {
        // Whitespace-only values count as missing, the same as null or empty.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"{key} is required.");
        }
    }
}
