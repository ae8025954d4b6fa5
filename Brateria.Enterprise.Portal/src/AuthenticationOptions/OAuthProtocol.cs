/*
 * Oidc is zero, so an unset OAuthOptions.Protocol means Oidc.
 */
namespace Brateria.Enterprise.Portal.AuthenticationOptions;

public enum OAuthProtocol
{
    Oidc = 0,
    OAuth2 = 1
}
