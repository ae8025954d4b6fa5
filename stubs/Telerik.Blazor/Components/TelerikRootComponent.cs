// Stand-in for Telerik UI for Blazor: the root the real library's popups attach to. Here a plain wrapper div
// (the stand-in popups render in place).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Telerik.Blazor.Components
{
    public class TelerikRootComponent : ComponentBase
    {
        [Parameter] public RenderFragment ChildContent { get; set; }

        [Parameter(CaptureUnmatchedValues = true)]
        public IDictionary<string, object> AdditionalAttributes { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, AdditionalAttributes);
            builder.AddAttribute(2, "class", "telerik-blazor k-root " + (AdditionalAttributes?.TryGetValue("class", out var css) == true ? css : null));
            builder.AddContent(3, ChildContent);
            builder.CloseElement();
        }
    }
}
