/*
 * Page layout that wraps each page body in a TelerikRootComponent and renders a modal, a spinner
 * and a toast host ahead of the content, so these are present on every page using this layout.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Telerik.Blazor.Components;
using Brateria.Components.Components.EvviviaToast;

namespace Brateria.Enterprise.Portal.Shared;

[Authorize]
public class MainLayoutValidation : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page");
        // Telerik components rendered in the body need this root as an ancestor, which is why the
        // page content sits inside it.
        builder.OpenComponent<TelerikRootComponent>(2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Modal>(4);
            content.CloseComponent();

            content.OpenComponent<Spinner>(6);
            content.CloseComponent();

            content.OpenComponent<EvviviaToastHost>(8);
            content.CloseComponent();

            content.OpenElement(10, "div");
            content.AddAttribute(11, "class", "content");
            content.AddAttribute(12, "style", "margin: 0px; padding: 0px;");
            content.AddContent(13, Body);
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }
}
