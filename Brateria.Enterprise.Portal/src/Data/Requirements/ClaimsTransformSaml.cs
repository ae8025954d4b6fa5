/*
 * Rebuilds an authenticated principal as one fresh identity so that its name and role lookups use
 * the standard NameIdentifier and Role claim types. Unauthenticated principals pass through
 * untouched; otherwise every claim the principal exposes is copied into the new identity, which
 * keeps the incoming authentication type and bootstrap context.
 */
using System.Security.Claims;

namespace Brateria.Enterprise.Portal.Data.Requirements;

public static class ClaimsTransformSaml
{
    public static ClaimsPrincipal Transform(ClaimsPrincipal incomingPrincipal)
    {
        // Identity must be non-null here; the null-forgiving operator only silences the compiler.
        if (!incomingPrincipal.Identity!.IsAuthenticated)
        {
            return incomingPrincipal;
        }

        return CreateClaimsPrincipal(incomingPrincipal);
    }

    private static ClaimsPrincipal CreateClaimsPrincipal(ClaimsPrincipal incomingPrincipal)
    {
        var claimCollection = new List<Claim>();
        claimCollection.AddRange(incomingPrincipal.Claims);

        // Expects the incoming identity to be a ClaimsIdentity, since the cast throws otherwise;
        // carrying over a non-empty AuthenticationType is what keeps the new identity
        // authenticated.
        return new ClaimsPrincipal(new ClaimsIdentity(claimCollection, incomingPrincipal.Identity!.AuthenticationType, ClaimTypes.NameIdentifier, ClaimTypes.Role) { BootstrapContext = ((ClaimsIdentity)incomingPrincipal.Identity).BootstrapContext });
    }


    private static IEnumerable<Claim?> GetSaml2LogoutClaims(ClaimsPrincipal principal)
    {
        yield return GetClaim(principal, "http://schemas.itfoxtec.com/ws/2014/02/identity/claims/saml2nameid");
        yield return GetClaim(principal, "http://schemas.itfoxtec.com/ws/2014/02/identity/claims/saml2nameidformat");
        yield return GetClaim(principal, "http://schemas.itfoxtec.com/ws/2014/02/identity/claims/saml2sessionindex");
    }

    private static Claim? GetClaim(ClaimsPrincipal principal, string claimType)
    {
        return ((ClaimsIdentity)principal.Identity!).Claims.Where(c => c.Type == claimType).FirstOrDefault();
    }

    private static string? GetClaimValue(ClaimsPrincipal principal, string claimType)
    {
        var claim = GetClaim(principal, claimType);
        return claim?.Value;
    }
}
