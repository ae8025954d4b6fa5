// Stand-in for MatBlazor: MatAccordion and MatExpansionPanel with its summary, header and details. A click on
// the summary opens or closes the panel; the details render only while it is open.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MatBlazor
{
    public class MatAccordion : ComponentBase
    {
        /// <summary>
        /// Multi is accepted but never read, so every panel opens and closes on its own; in
        /// MatBlazor, an accordion without Multi closes the other panels when one opens.
        /// </summary>
        [Parameter] public bool Multi { get; set; }

        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mat-accordion");
            builder.AddContent(2, ChildContent);
            builder.CloseElement();
        }
    }

    public class MatExpansionPanel : ComponentBase
    {
        [Parameter] public bool Expanded { get; set; }

        [Parameter] public string Style { get; set; }

        [Parameter] public RenderFragment ChildContent { get; set; }

        internal void Toggle()
        {
            // The new state is written straight into the parameter and is not reported to the
            // parent, so the parent's next render sets Expanded back to its own value; MatBlazor's
            // panel raises ExpandedChanged so the value can be bound.
            Expanded = !Expanded;
            StateHasChanged();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mat-expansion-panel" + (Expanded ? " mat-expansion-panel--expanded" : ""));
            builder.AddAttribute(2, "style", Style);
            builder.OpenComponent<CascadingValue<MatExpansionPanel>>(3);
            builder.AddComponentParameter(4, "Value", this);
            builder.AddComponentParameter(5, "ChildContent", ChildContent);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    public class MatExpansionPanelSummary : ComponentBase
    {
        [CascadingParameter] private MatExpansionPanel Panel { get; set; }

        [Parameter] public string Class { get; set; }

        [Parameter] public string Style { get; set; }

        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mat-expansion-panel__summary " + Class);
            builder.AddAttribute(2, "style", Style);
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Panel?.Toggle()));
            builder.AddContent(4, ChildContent);
            builder.CloseElement();
        }
    }

    public class MatExpansionPanelHeader : ComponentBase
    {
        [Parameter] public string Style { get; set; }

        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mat-expansion-panel__header");
            builder.AddAttribute(2, "style", Style);
            builder.AddContent(3, ChildContent);
            builder.CloseElement();
        }
    }

    public class MatExpansionPanelDetails : ComponentBase
    {
        [CascadingParameter] private MatExpansionPanel Panel { get; set; }

        [Parameter] public string Style { get; set; }

        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Panel != null && !Panel.Expanded)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mat-expansion-panel__details");
            builder.AddAttribute(2, "style", Style);
            builder.AddContent(3, ChildContent);
            builder.CloseElement();
        }
    }
}
