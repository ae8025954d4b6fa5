using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;

namespace Brateria.Enterprise.Portal.Controllers;

/// <summary>
/// /Culture/SetCulture?culture=fr&amp;redirectUri=...: the navbar's language buttons. The culture is
/// kept in the request-culture cookie that the request localization reads, then the browser goes
/// back to the page it came from (a local address only).
/// </summary>
[Route("[controller]/[action]")]
public class CultureController : Controller
{
    public IActionResult SetCulture(string culture, string redirectUri)
    {
        if (!string.IsNullOrWhiteSpace(culture))
        {
            HttpContext.Response.Cookies.Append(
                CookieRequestCultureProvider.DefaultCookieName,
                CookieRequestCultureProvider.MakeCookieValue(new RequestCulture(culture, culture)));
        }

        return LocalRedirect(Url.IsLocalUrl(redirectUri) ? redirectUri : "~/");
    }
}
