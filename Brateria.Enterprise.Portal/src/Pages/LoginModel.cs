using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Common;
using System;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Portal.Pages
{
    public class LoginModel(IConfiguration configuration) : PageModel
    {
        /// <summary>
        /// Shown under the form when a Database sign-in was refused.
        /// </summary>
        public string? ErrorMessage { get; private set; }

        public async Task OnGet(string redirectUri)
        {
            // Database sign-in shows the form of this page; the other types sign in elsewhere.
            if (Global.AuthenticationType == AuthenticationTypes.Database)
            {
                return;
            }

            // Starts sign-in through the oidc scheme, returning to the checked redirect.
            await HttpContext.ChallengeAsync("oidc", new AuthenticationProperties { RedirectUri = GetLocalRedirectUri(redirectUri) });
        }

        /// <summary>
        /// Database sign-in: the main database (ConnectionStrings:Brateria) checks the user name and
        /// password, as a connection with them must open. The user is then signed in by cookie under
        /// that name, and SecurityService finds or creates the portal user of that name.
        /// </summary>
        public async Task<IActionResult> OnPostAsync(string userName, string password, string redirectUri)
        {
            if (Global.AuthenticationType == AuthenticationTypes.Database && !string.IsNullOrWhiteSpace(userName) && !string.IsNullOrEmpty(password))
            {
                var connection = new SqlConnectionStringBuilder(configuration.GetConnectionString("Brateria")) { UserID = userName, Password = password };
                try
                {
                    await using (var sql = new SqlConnection(connection.ConnectionString))
                    {
                        await sql.OpenAsync();
                    }

                    var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, userName), new Claim(ClaimTypes.NameIdentifier, userName) },
                        CookieAuthenticationDefaults.AuthenticationScheme);
                    await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));
                    var target = GetLocalRedirectUri(redirectUri);
                    return Redirect(string.IsNullOrEmpty(target) ? Url.Content("~/") : target);
                }
                catch (SqlException)
                {
                }
            }

            ErrorMessage = "The user name or password is incorrect.";
            return Page();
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
