using Brateria.Components.Components.Icons;

namespace Brateria.Components.Models;

/// <summary>
/// A single selectable option for <c>EvviviaSelect&lt;TValue&gt;</c> (Feature 8)
/// and grouped layouts of <c>EvviviaRadioGroup&lt;TValue&gt;</c> /
/// <c>EvviviaCheckboxGroup&lt;TValue&gt;</c> (Feature 9). The caller owns the
/// backing collection and submits a list of <see cref="EvviviaOption{TValue}"/>s
/// to the host control via its <c>Options</c> parameter.
/// </summary>
/// <typeparam name="TValue">
/// The host control's value type. Picking the value type up front lets the
/// option's <see cref="Value"/> be compared with equality without a
/// downstream cast.
/// </typeparam>
/// <param name="Value">
/// The value the host control receives when this option is chosen.
/// </param>
/// <param name="Label">
/// The user-visible text for this option. Required.
/// </param>
/// <param name="Description">
/// Optional secondary text. Used by <c>EvviviaRadioGroup</c> /
/// <c>EvviviaCheckboxGroup</c> to render a small line below the label.
/// </param>
/// <param name="Icon">
/// Optional <see cref="EvviviaIcon"/> rendered before the label.
/// </param>
/// <param name="Disabled">
/// When <c>true</c>, the option is rendered disabled and cannot be selected.
/// </param>
/// <param name="Group">
/// Optional grouping key. Options sharing the same non-null <see cref="Group"/>
/// value are gathered under a <c>&lt;optgroup&gt;</c> heading inside the
/// native <c>&lt;select&gt;</c>. Leaving every option's
/// <see cref="Group"/> at <c>null</c> keeps the flat option list.
/// </param>
public sealed record EvviviaOption<TValue>(
    TValue Value,
    string Label,
    string? Description = null,
    EvviviaIcon? Icon = null,
    bool Disabled = false,
    string? Group = null);
