/*
 * Enriches a principal with portal claims by adding a second identity rather than modifying the
 * existing one. A fresh service scope supplies SecurityService. Its loaded claims, a copy of any
 * "ipaddr" claim and an IsGlobalAdmin marker for global admins go into a new ClaimsIdentity
 * appended to the principal, and failures are logged and rethrown.
 */
using System.Security.Claims;
using Microsoft.Extensions.DependencyInjection;
using Brateria.Enterprise.Portal.Services;
using Serilog;

namespace Brateria.Enterprise.Portal.Data.Requirements;

internal static class PortalClaimsEnricher
{
    public static async Task EnrichAsync(HttpContext httpContext, ClaimsPrincipal principal)
    {
        try
        {
            var serviceScopeFactory = httpContext.RequestServices.GetRequiredService<IServiceScopeFactory>();

            using var serviceScope = serviceScopeFactory.CreateScope();
            var securityService = serviceScope.ServiceProvider.GetRequiredService<SecurityService>();
            var claimsGroup = await securityService.LoadClaims(principal);
            // Created without an authentication type, so on its own this identity reports
            // unauthenticated; its claims still show through the principal's Claims and HasClaim.
            var claimsIdentity = new ClaimsIdentity();

            if (principal.FindFirst("ipaddr") is { } ipClaim)
            {
                claimsIdentity.AddClaim(ipClaim);
            }

            foreach (var claim in claimsGroup.Claims)
            {
                claimsIdentity.AddClaim(claim);
            }

            if (claimsGroup.HasGlobalAdmin())
            {
                claimsIdentity.AddClaim(new Claim("IsGlobalAdmin", "1"));
            }

            principal.AddIdentity(claimsIdentity);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error on user login");
            throw;
        }
    }
}
