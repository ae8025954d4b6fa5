using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Portal.Data;

namespace Brateria.Enterprise.Portal.Pages.Validation.Components;

/// <summary>
/// Represents the validation button component
/// </summary>
[Authorize]
public class ValidationButton : ComponentBase
{
    /// <summary>
    /// Represents the button
    /// </summary>
    [Parameter]
    public ValidationFormButton? Btn { get; set; }

    /// <summary>
    /// Represents the parent view model
    /// </summary>
    [Parameter]
    public BaseFieldsViewModel Parent { get; set; } = null!;

    /// <summary>
    /// Represents the class of the button
    /// </summary>
    [Parameter]
    public string? Class { get; set; } = "btncomptopmargin";

    /// <summary>
    /// When true, adds fieldcontainermargins to the wrapper div.
    /// </summary>
    [Parameter]
    public bool AddMargins { get; set; }

    /// <summary>
    /// Builds the markup of the button
    /// </summary>
    /// <param name="builder">The render tree builder</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fields-btn-cont " + (AddMargins ? "fieldcontainermargins" : ""));
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "btn btnsecondary iconbuttonfields");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Click));

        // Btn and its Icon must be set before the first render. Icons are matched in lowercase,
        // and any other value renders the text with no icon.
        switch (Btn!.Icon.ToLower())
        {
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
    /// Executes when the button is clicked
    /// </summary>
    /// <param name="e">Arguments passed through the click event</param>
    private void Click(MouseEventArgs e)
    {
        // Only the button's Name is passed, so the parent picks the action by that name. Parent
        // must be set before a click.
        Parent.ButtonClicked(Btn!.Name);
    }
}
