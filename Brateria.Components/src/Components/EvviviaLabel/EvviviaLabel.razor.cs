using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brateria.Components.Components.EvviviaLabel
{
    /// <summary>
    /// A label for a form control. Use Razor markup to place components inside
    /// the label, or use the Text parameter for plain text.
    /// </summary>
    public class EvviviaLabel : ComponentBase
    {
        /// <summary>
        /// The label text.
        /// </summary>
        [Parameter]
        public string Text { get; set; }

        /// <summary>
        /// The id of the form control this label is for.
        /// </summary>
        [Parameter]
        public string For { get; set; }

        /// <summary>
        /// Indicates that the associated field is required, adding an
        /// accessibility-safe visual indicator.
        /// </summary>
        [Parameter]
        public bool Required { get; set; }

        /// <summary>
        /// Allows placing components in the Razor code instead of one string.
        /// </summary>
        [Parameter]
        public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "class", "evvivia-label");
            builder.AddAttribute(2, "for", For);
            // ChildContent wins when both it and Text are set; a null For omits the attribute.
            if (ChildContent != null)
            {
                builder.AddContent(3, ChildContent);
            }
            else
            {
                builder.AddContent(4, Text);
            }

            // Purely visual marker: the asterisk is hidden from assistive technology, so the
            // required state has to come from the control itself.
            if (Required)
            {
                builder.OpenElement(5, "span");
                builder.AddAttribute(6, "class", "evvivia-label-required");
                builder.AddAttribute(7, "aria-hidden", "true");
                builder.AddContent(8, "*");
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
}
