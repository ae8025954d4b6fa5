// Stand-in for ITfoxtec.Identity.Saml2.MvcCore: UseSaml2 puts the authentication middleware in the pipeline.
using Microsoft.AspNetCore.Builder;

namespace ITfoxtec.Identity.Saml2.MvcCore.Configuration
{
    public static class Saml2ApplicationBuilderExtensions
    {
        public static IApplicationBuilder UseSaml2(this IApplicationBuilder app)
        {
            app.UseAuthentication();
            return app;
        }
    }
}
