using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Brateria.Enterprise.Portal.Authentication;

/// <summary>
/// The "DevelopmentWindows" scheme: only in Development with Authentication:Windows:DevelopmentBypass,
/// every request is signed in as the account the portal runs under, carrying the claims the
/// Windows sign-in reads (name and primary SID).
/// </summary>
public sealed class LegacyDevelopmentAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public LegacyDevelopmentAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var name = $"{Environment.UserDomainName}\\{Environment.UserName}";
        var identity = new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.Name, name),
            new Claim(ClaimTypes.PrimarySid, name)
        }, Scheme.Name);

        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
    }
}
