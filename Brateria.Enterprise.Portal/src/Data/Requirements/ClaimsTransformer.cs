/*
 * Adds portal claims to the signed-in user during ASP.NET Core claims transformation. It resolves
 * SecurityService from a fresh scope created off the current request's services and asks it for
 * the user's claims. It then appends them to the identity exposed by principal.Identity, plus an
 * IsGlobalAdmin marker when the loaded group reports global admin rights. The same principal
 * object is mutated and returned, and any failure is logged and rethrown so the caller still sees
 * it.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Services;
using Serilog;

namespace Brateria.Enterprise.Portal.Data.Requirements;

public class ClaimsTransformer : IClaimsTransformation
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IConfiguration _configuration;

    public ClaimsTransformer(IHttpContextAccessor httpContextAccessor, IConfiguration iConfig)
    {
        _httpContextAccessor = httpContextAccessor;
        _configuration = iConfig;
    }

    public async Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
    {
        try
        {
            ClaimsIdentity? claims = principal.Identity as ClaimsIdentity;

            // Requires a current HttpContext; outside a request the accessor yields null and this
            // line throws.
            var serviceScopeFactory = _httpContextAccessor.HttpContext!.RequestServices.GetRequiredService<IServiceScopeFactory>();

            var clientIpCheckMiddleware = _httpContextAccessor.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>();

            using (var serviceScope = serviceScopeFactory.CreateScope())
            {
                var securityService = serviceScope.ServiceProvider.GetService<SecurityService>();
                var claimsGroup = await securityService!.LoadClaims(principal);

                if (claimsGroup.HasGlobalAdmin())
                {
                    claims!.AddClaim(new Claim("IsGlobalAdmin", "1"));
                }

                foreach (var claim in claimsGroup.Claims)
                {
                    claims!.AddClaim(claim);
                }
            }

            return principal;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error on user login");
            throw;
        }
    }
}
