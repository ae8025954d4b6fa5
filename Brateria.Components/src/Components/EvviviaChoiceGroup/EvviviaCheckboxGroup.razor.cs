/*
 * Wraps caller-supplied content in a fieldset whose legend carries the group label and an optional
 * help text. Placing the help inside the legend ties it to the group's accessible name. Setting
 * disabled on the fieldset natively disables the form controls inside it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brateria.Components.Components.EvviviaChoiceGroup;

public class EvviviaCheckboxGroup : ComponentBase
{
    [Parameter] [EditorRequired] public string Legend { get; set; } = string.Empty;

    [Parameter] public string? Help { get; set; }

    [Parameter] public bool Disabled { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "fieldset");
        builder.AddAttribute(1, "class", "evvivia-choice-group");
        // A bool false makes Blazor leave the attribute out, so the fieldset is disabled only when
        // Disabled is true.
        builder.AddAttribute(2, "disabled", Disabled);

        builder.OpenElement(3, "legend");
        builder.AddAttribute(4, "class", "evvivia-choice-group__legend");
        builder.AddContent(5, Legend);
        if (!string.IsNullOrWhiteSpace(Help))
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "evvivia-choice-group__help");
            builder.AddContent(8, Help);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(9, "\n    ");
        builder.AddContent(10, ChildContent);
        builder.CloseElement();
    }
}
