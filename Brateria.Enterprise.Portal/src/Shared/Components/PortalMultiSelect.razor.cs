/*
 * Provides a multi-select that binds a List<TValue> and delegates to EvviviaMultiSelectOf. When
 * ReadOnly is set, it instead renders the current values as a focusable row of tags. Tag labels
 * come from Options, and changes from the inner control are copied into a new List before
 * ValuesChanged fires.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using Brateria.Components.Components.EvviviaMultiSelect;
using Brateria.Components.Components.EvviviaTag;
using Brateria.Components.Models;

namespace Brateria.Enterprise.Portal.Shared.Components;

[Authorize]
public class PortalMultiSelect<TValue> : ComponentBase
{
    [Parameter]
    public IReadOnlyList<EvviviaOption<TValue>> Options { get; set; } = [];

    [Parameter]
    public List<TValue> Values { get; set; } = [];

    [Parameter]
    public EventCallback<List<TValue>> ValuesChanged { get; set; }

    [Parameter]
    public string? Placeholder { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public bool ReadOnly { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // ReadOnly takes precedence over Disabled; in this case the inner control is not rendered
        // at all.
        if (ReadOnly)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "portal-readonly-tags");
            builder.AddAttribute(2, "tabindex", "0");
            builder.AddAttribute(3, "aria-readonly", "true");
            builder.AddMultipleAttributes(4, AdditionalAttributes);
            // A null Values renders no tags instead of failing.
            foreach (var value in Values ?? new List<TValue>())
            {
                // Every tag reuses sequence numbers 5 and 6, since items rendered in a loop share
                // the same positions.
                builder.OpenComponent<EvviviaTag>(5);
                // The label comes from the first option whose Value equals the value under the
                // default comparer. With options 1 and 2, a value 3 shows as "3", and a null value
                // with no matching option gets null text.
                builder.AddComponentParameter(6, "Text",
                    Options.FirstOrDefault(option => EqualityComparer<TValue>.Default.Equals(option.Value, value))?.Label
                    ?? value?.ToString());
                builder.CloseComponent();
            }
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<EvviviaMultiSelectOf<TValue>>(7);
        builder.AddComponentParameter(8, "Options", Options);
        // A null Values is passed on as an empty list, as in the read-only branch.
        builder.AddComponentParameter(9, "Values", Values ?? new List<TValue>());
        builder.AddComponentParameter(10, "ValuesChanged",
            EventCallback.Factory.Create<IReadOnlyList<TValue>>(this, HandleValuesChanged));
        builder.AddComponentParameter(11, "Disabled", Disabled);
        builder.AddComponentParameter(12, "Placeholder", Placeholder);
        builder.AddComponentParameter(13, "Class", Class);
        builder.AddComponentParameter(14, "AdditionalAttributes", AdditionalAttributes);
        builder.CloseComponent();
    }

    /// <summary>
    /// Converts the inner control's IReadOnlyList into a new List, so the bound value is replaced
    /// by a new instance on each change.
    /// </summary>
    private Task HandleValuesChanged(IReadOnlyList<TValue> values)
    {
        return ValuesChanged.InvokeAsync(values.ToList());
    }
}
