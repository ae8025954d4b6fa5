/*
 * Renders a single-choice group as a fieldset of native radio inputs, with one label per entry in
 * Options. The checked state is recomputed from Value on each render and never stored. A change
 * calls ValueChanged with the chosen option's value, and the mark moves only when the parent
 * passes the new Value back. All inputs share GroupName, so the browser treats them as one
 * exclusive set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brateria.Components.Components.EvviviaChoiceGroup;

public class EvviviaRadioGroup<TValue> : ComponentBase
{
    [Parameter] [EditorRequired] public string Legend { get; set; } = string.Empty;

    [Parameter] public string? Help { get; set; }

    [Parameter] [EditorRequired] public IReadOnlyList<Option> Options { get; set; } = [];

    [Parameter] public TValue? Value { get; set; }

    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }

    /// <summary>
    /// Shared native name so the browser treats the options as one radio set.
    /// </summary>
    [Parameter] public string GroupName { get; set; } = $"evvivia-radio-{Guid.NewGuid():N}";

    [Parameter] public bool Disabled { get; set; }

    public sealed record Option(TValue Value, string Label, string? Description = null, bool Disabled = false);

    /// <summary>
    /// One described option is enough to give every option the card class, which keeps the layout
    /// uniform. The value is recomputed on each call, so the whole list is scanned once per
    /// rendered option.
    /// </summary>
    private bool HasDescriptions => Options.Any(o => !string.IsNullOrWhiteSpace(o.Description));

    private string OptionClass(Option option) => string.Join(" ", new[]
        {
            "evvivia-choice",
            HasDescriptions ? "evvivia-choice--card" : null,
            Disabled || option.Disabled ? "evvivia-choice--disabled" : null
        }.Where(c => !string.IsNullOrWhiteSpace(c)));

    /// <summary>
    /// A disabled option raises nothing. The group-level Disabled is not checked here; the disabled
    /// inputs already keep the browser from firing change.
    /// </summary>
    private Task SelectAsync(Option option) => option.Disabled ? Task.CompletedTask : ValueChanged.InvokeAsync(option.Value);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "fieldset");
        builder.AddAttribute(1, "class", "evvivia-choice-group");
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

        foreach (var option in Options)
        {
            // Uses default equality for TValue, so an unset value type matches its default. For
            // example, with TValue int and no Value, an option whose Value is 0 is checked.
            // Duplicate option values mark several inputs checked.
            var isChecked = EqualityComparer<TValue>.Default.Equals(option.Value, Value);

            builder.OpenElement(9, "label");
            builder.AddAttribute(10, "class", OptionClass(option));

            builder.OpenElement(11, "input");
            builder.AddAttribute(12, "type", "radio");
            builder.AddAttribute(13, "class", "evvivia-choice__control");
            builder.AddAttribute(14, "name", GroupName);
            builder.AddAttribute(15, "checked", isChecked);
            builder.AddAttribute(16, "disabled", Disabled || option.Disabled);
            // The foreach variable is fresh on each iteration, so each handler selects its own
            // option. The event args are ignored because the value comes from the option, not from
            // the input's string value.
            builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SelectAsync(option)));
            builder.CloseElement();

            builder.AddMarkupContent(18, "\n            ");

            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "evvivia-choice__text");
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "evvivia-choice__label");
            builder.AddContent(23, option.Label);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(option.Description))
            {
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "evvivia-choice__description");
                builder.AddContent(26, option.Description);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
