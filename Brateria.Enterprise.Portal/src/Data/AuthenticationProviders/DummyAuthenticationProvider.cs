using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;

namespace Brateria.Enterprise.Portal.Data.AuthenticationProviders;

/// <summary>
/// Lets a GraphServiceClient be built where no Azure AD tokens exist (Windows and SAML sign-in):
/// requests go out without an Authorization header.
/// </summary>
public class DummyAuthenticationProvider : IAuthenticationProvider
{
    public Task AuthenticateRequestAsync(RequestInformation request, Dictionary<string, object>? additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }
}
