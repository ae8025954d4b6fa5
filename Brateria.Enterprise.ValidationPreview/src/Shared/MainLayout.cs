/*
 * Wraps each page in a div.page holding the TelerikRootComponent, which in turn holds a
 * div.content with the routed Body. The layout also cascades itself to all of them under the name
 * "TheMainLayout".
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.ValidationPreview.Shared;

/// <summary>
/// The layout of the preview: the page inside the Telerik root, with the layout cascaded as
/// "TheMainLayout" to the pages.
/// </summary>
public class MainLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<MainLayout>>(0);
        builder.AddComponentParameter(1, "Name", "TheMainLayout");
        builder.AddComponentParameter(2, "Value", this);
        // IsFixed tells the framework the value never changes, so it tracks no subscribers. This
        // holds because the value is always this same layout instance.
        builder.AddComponentParameter(3, "IsFixed", true);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(layout =>
        {
            layout.OpenElement(5, "div");
            layout.AddAttribute(6, "class", "page");
            layout.OpenComponent<TelerikRootComponent>(7);
            layout.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(9, "div");
                content.AddAttribute(10, "class", "content");
                content.AddContent(11, Body);
                content.CloseElement();
            }));
            layout.CloseComponent();
            layout.CloseElement();
        }));
        builder.CloseComponent();
    }
}
