/*
 * Shows sign-in state through AuthorizeView: an authenticated user sees a greeting with their name
 * and a sign-out link, anyone else a sign-in link. Both links are relative paths to the
 * MicrosoftIdentity account routes, so they resolve against the page's base address.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using Brateria.Enterprise.Portal.Pages;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Security;

namespace Brateria.Enterprise.Portal.Shared;

[Authorize]
public class LoginDisplay : ComponentBase
{
    [Inject] private IStringLocalizer<Pages.Index> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthorizeView>(0);
        builder.AddAttribute(1, "Authorized", (RenderFragment<AuthenticationState>)(context => content =>
        {
            content.AddContent(2, L["Greeting"].Value);
            content.AddContent(3, " ");
            // The name can be null when the identity has none; then nothing appears between the
            // greeting and the exclamation mark.
            content.AddContent(4, context.User.Identity?.Name);
            // Emitted as raw markup; the line break and spaces only add whitespace to the output
            // HTML.
            content.AddMarkupContent(5, "!\r\n        ");
            content.OpenElement(6, "a");
            content.AddAttribute(7, "href", "MicrosoftIdentity/Account/SignOut");
            content.AddContent(8, L["Logout"].Value);
            content.CloseElement();
        }));
        builder.AddAttribute(9, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => content =>
        {
            content.OpenElement(10, "a");
            content.AddAttribute(11, "href", "MicrosoftIdentity/Account/SignIn");
            content.AddContent(12, L["Login"].Value);
            content.CloseElement();
        }));
        builder.CloseComponent();
    }
}
