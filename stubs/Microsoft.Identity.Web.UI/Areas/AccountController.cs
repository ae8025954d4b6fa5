// Stand-in for Microsoft.Identity.Web.UI: the sign-in and sign-out actions of MicrosoftIdentity/Account.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Microsoft.Identity.Web.UI.Areas.MicrosoftIdentity.Controllers
{
    [AllowAnonymous]
    [Area("MicrosoftIdentity")]
    [Route("[area]/[controller]/[action]")]
    public class AccountController : Controller
    {
        [HttpGet("{scheme?}")]
        public IActionResult SignIn([FromRoute] string scheme, [FromQuery] string redirectUri)
        {
            var redirect = !string.IsNullOrEmpty(redirectUri) && Url.IsLocalUrl(redirectUri) ? redirectUri : Url.Content("~/");
            // With no scheme this challenges the app's default scheme, where
            // Microsoft.Identity.Web.UI challenges OpenID Connect.
            return string.IsNullOrEmpty(scheme)
                ? Challenge(new AuthenticationProperties { RedirectUri = redirect })
                : Challenge(new AuthenticationProperties { RedirectUri = redirect }, scheme);
        }

        [HttpGet("{scheme?}")]
        public async Task<IActionResult> SignOut([FromRoute] string scheme)
        {
            // The library signs out of cookies and one scheme and then shows its SignedOut page;
            // this signs out of all.
            foreach (var s in await HttpContext.RequestServices.GetRequiredService<IAuthenticationSchemeProvider>().GetAllSchemesAsync())
            {
                if (string.IsNullOrEmpty(scheme) || s.Name == scheme)
                {
                    var handler = await HttpContext.RequestServices.GetRequiredService<IAuthenticationHandlerProvider>().GetHandlerAsync(HttpContext, s.Name);
                    if (handler is IAuthenticationSignOutHandler)
                    {
                        await HttpContext.SignOutAsync(s.Name);
                    }
                }
            }
            return LocalRedirect(Url.Content("~/"));
        }
    }
}
