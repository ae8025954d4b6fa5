// Stand-in for Microsoft.Identity.Web.GraphServiceClient: AddMicrosoftGraph reads "BaseUrl" and "Scopes"
// (space-separated) from the section and registers a scoped GraphServiceClient that asks ITokenAcquisition
// for a token of the signed-in user on each request.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions.Authentication;

namespace Microsoft.Identity.Web
{
    public static class MicrosoftGraphExtensions
    {
        public static MicrosoftIdentityAppCallsWebApiAuthenticationBuilder AddMicrosoftGraph(this MicrosoftIdentityAppCallsWebApiAuthenticationBuilder builder, IConfigurationSection configurationSection)
        {
            var baseUrl = configurationSection["BaseUrl"] ?? "https://graph.microsoft.com/v1.0";
            var scopes = (configurationSection["Scopes"] ?? "User.Read").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            builder.Services.AddScoped(sp => new GraphServiceClient(
                new BaseBearerTokenAuthenticationProvider(new TokenAcquisitionAccessTokenProvider(sp.GetRequiredService<ITokenAcquisition>(), scopes)),
                baseUrl));
            return builder;
        }

        private sealed class TokenAcquisitionAccessTokenProvider : IAccessTokenProvider
        {
            private readonly ITokenAcquisition tokenAcquisition;
            private readonly string[] scopes;

            public TokenAcquisitionAccessTokenProvider(ITokenAcquisition tokenAcquisition, string[] scopes)
            {
                this.tokenAcquisition = tokenAcquisition;
                this.scopes = scopes;
            }

            public AllowedHostsValidator AllowedHostsValidator { get; } = new AllowedHostsValidator();

            public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object>? additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
            {
                // The token is always requested for the signed-in user; the library can also fetch
                // an app-only token when a request asks for one through its options.
                return this.tokenAcquisition.GetAccessTokenForUserAsync(this.scopes);
            }
        }
    }
}
