using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.UiProviders;

namespace Brateria.Components.Components.EvviviaCheckbox.Adapters;

/// <summary>
/// A native checkbox - <c>input type="checkbox"</c> carrying the platform's
/// <see cref="EvviviaCheckboxModel.Id"/>, nested in a label with the box's text. No JS,
/// no library.
/// </summary>
/// <remarks>
/// <b>Why the input is nested</b> in the <c>&lt;label&gt;</c> rather than
/// <c>for</c>-linked: a nested label controls its descendant control without
/// any <c>id</c>, and it stops naming anything - hence <c>aria-label</c> - when it
/// has no visible text.
/// </remarks>
public class HtmlCheckboxAdapter : ComponentBase, IEvviviaAdapter<EvviviaCheckboxModel>
{
    [Parameter] public EvviviaCheckboxModel Model { get; set; } = null!;

    /// <summary>
    /// The label's classes: the size token, and the card and disabled modifiers.
    /// </summary>
    private string? CssClass => string.Join(" ", new[]
    {
        "evvivia-choice",
        $"evvivia-choice--{Model.SizeSuffix}",
        // A row with impact copy is a card.
        string.IsNullOrWhiteSpace(Model.Description) ? null : "evvivia-choice--card",
        Model.Disabled ? "evvivia-choice--disabled" : null,
    }.Where(c => !string.IsNullOrWhiteSpace(c)));

    /// <summary>
    /// Raises the next value; nothing is put back until the caller does.
    /// </summary>
    private Task HandleChange(ChangeEventArgs c) => Model.ValueChanged.InvokeAsync(Model.NextValue);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The label wraps the input, so a click on the text toggles the box without a for link.
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", CssClass);
        builder.OpenElement(2, "input");
        // Spread first so the attributes below override any caller value of the same name; these
        // are the marker's Reserved set.
        builder.AddMultipleAttributes(3, Model.AdditionalAttributes);
        builder.AddAttribute(4, "type", "checkbox");
        builder.AddAttribute(5, "id", Model.Id);
        builder.AddAttribute(6, "class", "evvivia-choice__control");
        // Follows Value even while Indeterminate. The mixed look comes from the DOM property the
        // marker sets.
        builder.AddAttribute(7, "checked", Model.Value);
        builder.AddAttribute(8, "disabled", Model.Disabled);
        builder.AddAttribute(9, "required", Model.Required);
        // Carries "mixed" for the indeterminate state, which the checked attribute cannot express.
        builder.AddAttribute(10, "aria-checked", Model.AriaChecked);
        // Null unless Label is blank, in which case Blazor omits the attribute.
        builder.AddAttribute(11, "aria-label", Model.AriaLabel);
        builder.AddAttribute(12, "aria-describedby", Model.DescribedBy);
        // The handler raises Model.NextValue rather than the event's value, so a click on an
        // indeterminate box always moves it to checked.
        builder.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleChange));
        builder.CloseElement();
        // With a blank Label, neither the text span nor the Description is drawn.
        if (!string.IsNullOrWhiteSpace(Model.Label))
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "evvivia-choice__text");
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "evvivia-choice__label");
            builder.AddContent(18, Model.Label);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(Model.Description))
            {
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "evvivia-choice__description");
                builder.AddContent(21, Model.Description);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
