// Stand-in for Microsoft.Identity.Web.UI: AddMicrosoftIdentityUI registers the AccountController of the area
// "MicrosoftIdentity" (challenge on SignIn, sign-out of every scheme on SignOut).
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Identity.Web.UI
{
    public static class MicrosoftIdentityWebUiMvcBuilderExtensions
    {
        public static IMvcBuilder AddMicrosoftIdentityUI(this IMvcBuilder builder)
        {
            builder.AddApplicationPart(typeof(Areas.MicrosoftIdentity.Controllers.AccountController).Assembly);
            return builder;
        }
    }
}
