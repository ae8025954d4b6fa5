using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Portal.Pages
{
    public class LoginModel : PageModel
    {
        public async Task OnGet(string redirectUri)
        {
            // Starts sign-in through the oidc scheme, returning to the checked redirect.
            await HttpContext.ChallengeAsync("oidc", new AuthenticationProperties { RedirectUri = GetLocalRedirectUri(redirectUri) });
        }

        /// <summary>
        /// Keeps the redirect only when empty, local, or an absolute http/https URL on this
        /// request's host; anything else goes to the app root.
        /// </summary>
        private string GetLocalRedirectUri(string redirectUri)
        {
            if (string.IsNullOrEmpty(redirectUri) || Url.IsLocalUrl(redirectUri)) return redirectUri;

            if (Uri.TryCreate(redirectUri, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                && string.Equals(uri.Authority, Request.Host.Value, StringComparison.OrdinalIgnoreCase))
            {
                return redirectUri;
            }

            return Url.Content("~/");
        }
    }
}
