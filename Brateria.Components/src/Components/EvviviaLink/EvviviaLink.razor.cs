using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Components.Icons;

namespace Brateria.Components.Components.EvviviaLink
{
    /// <summary>
    /// Renders a small text or block link that does not look like a button.
    /// Use the Button component for a visually more prominent call to action.
    /// </summary>
    public class EvviviaLink : ComponentBase
    {
        /// <summary>
        /// The target URL.
        /// </summary>
        [Parameter, EditorRequired]
        public string Href { get; set; }

        /// <summary>
        /// The link text.
        /// </summary>
        [Parameter]
        public string Text { get; set; }

        /// <summary>
        /// Alternative for the Text-parameter where you can place components in the Razor-code
        /// instead of one string.
        /// </summary>
        [Parameter]
        public RenderFragment ChildContent { get; set; }

        /// <summary>
        /// An alternative text to be displayed on hover.
        /// </summary>
        [Parameter]
        public string ToolTip { get; set; }

        /// <summary>
        /// Indicates whether the link points to an external site and should open in a new tab.
        /// </summary>
        [Parameter]
        public bool External { get; set; }

        /// <summary>
        /// Indicates standalone link, meaning a block element with an underline.
        /// </summary>
        [Parameter]
        public bool Standalone { get; set; }

        /// <summary>
        /// Custom css class(es), added after the component's own classes.
        /// </summary>
        [Parameter]
        public string Class { get; set; }

        /// <summary>
        /// Null omits the attribute, so internal links open in the same tab.
        /// </summary>
        private string Target => External ? "_blank" : null;

        /// <summary>
        /// Keeps the new tab from reaching window.opener and omits the Referer header.
        /// </summary>
        private string Rel => External ? "noopener noreferrer" : null;

        /// <summary>
        /// The base css classes followed by the custom ones.
        /// </summary>
        private string CssClass => string.Join(" ", new[]
        {
            "evvivia-link",
            Standalone ? "evvivia-link--standalone" : null,
            Class
        }.Where(c => !string.IsNullOrWhiteSpace(c)));

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "a");
            builder.AddAttribute(1, "href", Href);
            builder.AddAttribute(2, "class", CssClass);
            builder.AddAttribute(3, "target", Target);
            builder.AddAttribute(4, "rel", Rel);
            builder.AddAttribute(5, "title", ToolTip);
            // ChildContent wins when both it and Text are set.
            if (ChildContent != null)
            {
                builder.AddContent(6, ChildContent);
            }
            else
            {
                builder.AddContent(7, Text);
            }

            if (External)
            {
                // The icon gives no text of its own; the sr-only span below states that the link
                // opens a new tab.
                builder.OpenComponent<EvviviaIconView>(8);
                builder.AddComponentParameter(9, "Icon", EvviviaIcons.ExternalLink);
                builder.AddComponentParameter(10, "Size", EvviviaIconSize.Small);
                builder.CloseComponent();

                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "evvivia-sr-only");
                builder.AddContent(13, "(opent in een nieuw tabblad)");
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
}
