/*
 * Renders a secondary button that shows an optional icon, chosen by the lookup button's Icon name,
 * next to its Text. A click hands the lookup button object itself to the parent view model's
 * ExecuteLookup. Btn and Parent must be set before rendering and clicking, because the code
 * dereferences both with the null-forgiving operator.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Portal.Data;

namespace Brateria.Enterprise.Portal.Pages.Validation.Components
{
    /// <summary>
    /// Represents the Validation button component.
    /// </summary>
    [Authorize]
    public class ValidationButtonDb : ComponentBase
    {
        /// <summary>
        /// Gets or sets the button.
        /// </summary>
        [Parameter]
        public ValidationFormLookupButton? Btn { get; set; }

        /// <summary>
        /// Gets or sets the parent view model.
        /// </summary>
        [Parameter]
        public BaseFieldsViewModel? Parent { get; set; }

        [Parameter]
        public string? Class { get; set; }

        [Parameter]
        public bool AddMargins { get; set; }

        /// <summary>
        /// Builds the markup of the button.
        /// </summary>
        /// <param name="builder">the render tree builder.</param>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // With AddMargins false the class ends in a trailing space and no margin class is
            // added.
            builder.AddAttribute(1, "class", "fields-btn-cont " + (AddMargins ? "fieldcontainermargins" : ""));
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", "btn btnsecondary iconbuttonfields");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Click));

            // The icon name is lowercased first, so "Search" and "SEARCH" both match; any name
            // outside the five cases renders the text with no icon.
            switch (Btn!.Icon.ToLower())
            {
                // Each icon case has its own sequence number, so switching icons between renders
                // replaces the markup frame.
                case "cancel":
                    builder.AddMarkupContent(5, "<svg class=\"icon\"><use xlink:href=\"#icon-btn-cancel\"></use></svg>");
                    break;
                case "search":
                    builder.AddMarkupContent(6, "<svg class=\"icon\"><use xlink:href=\"#icon-btn-search\"></use></svg>");
                    break;
                case "delete":
                    builder.AddMarkupContent(7, "<svg class=\"icon\"><use xlink:href=\"#icon-btn-delete\"></use></svg>");
                    break;
                case "execute":
                    builder.AddMarkupContent(8, "<svg class=\"icon\"><use xlink:href=\"#icon-btn-execute\"></use></svg>");
                    break;
                case "question":
                    builder.AddMarkupContent(9, "<svg class=\"icon\"><use xlink:href=\"#icon-btn-question\"></use></svg>");
                    break;
            }

            builder.OpenElement(10, "span");
            builder.AddContent(11, Btn.Text);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Executes when the button is clicked.
        /// </summary>
        /// <param name="e">the mouse event args.</param>
        private void Click(MouseEventArgs e)
        {
            // The whole ValidationFormLookupButton is passed, not just its name, so ExecuteLookup
            // gets every property of the clicked button.
            Parent!.ExecuteLookup(Btn!);
        }
    }
}
