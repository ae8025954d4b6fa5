/*
 * Builds the portal frame in code. A fixed cascading value named TheMainLayout wraps a Telerik
 * root that holds the modal, the spinner, the toast host, the navbar and the routed Body. A page
 * calls AddPage on the cascaded layout to become the navbar's PageModel, and RemovePage when it
 * leaves. Both re-render through InvokeAsync, so they can be called from outside the renderer's
 * context.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Components.EvviviaToast;
using Brateria.Enterprise.Portal.Pages;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.Portal.Shared;

/// <summary>
/// The layout of the portal pages: the navbar over the page, with the modal, spinner and toasts.
/// It cascades itself as "TheMainLayout" so a page registers itself (AddPage) and the navbar gets
/// that page's settings.
/// </summary>
[Authorize]
public class MainLayout : LayoutComponentBase
{
    /// <summary>
    /// Only one page is held; a later AddPage replaces the earlier one.
    /// </summary>
    private CompBase? page;

    public void AddPage(CompBase page)
    {
        this.page = page;
        InvokeAsync(StateHasChanged);
    }

    public void RemovePage()
    {
        this.page = null;
        InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers 0 to 16 are literals that must stay unique and unchanged so the
        // renderer can match frames between renders.
        builder.OpenComponent<CascadingValue<MainLayout>>(0);
        builder.AddComponentParameter(1, "Name", "TheMainLayout");
        builder.AddComponentParameter(2, "Value", this);
        // IsFixed is safe here because the value is always this layout, so subscribers never need
        // change notices.
        builder.AddComponentParameter(3, "IsFixed", true);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(layout =>
        {
            layout.OpenElement(5, "div");
            layout.AddAttribute(6, "class", "page");
            layout.OpenComponent<TelerikRootComponent>(7);
            layout.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<Modal>(9);
                content.CloseComponent();

                content.OpenComponent<Spinner>(10);
                content.CloseComponent();

                content.OpenComponent<EvviviaToastHost>(11);
                content.CloseComponent();

                content.OpenComponent<Navbar>(12);
                // This is null before any page registers and after RemovePage, so the navbar must
                // accept a null PageModel.
                content.AddComponentParameter(13, "PageModel", page);
                content.CloseComponent();

                content.OpenElement(14, "div");
                content.AddAttribute(15, "class", "content");
                content.AddContent(16, Body);
                content.CloseElement();
            }));
            layout.CloseComponent();
            layout.CloseElement();
        }));
        builder.CloseComponent();
    }
}
