using Microsoft.AspNetCore.Components;

namespace Brateria.Components.Components.EvviviaDatePicker;

/// <summary>
/// What an <see cref="IEvviviaAdapter{TModel}">adapter</see> needs to draw a date picker: the resolved
/// control <c>id</c>, the value to show, where the calendar starts, and how to reach
/// back to the parent.
/// </summary>
/// <remarks>
/// <see cref="InputId"/> arrives already resolved by <see cref="EvviviaDatePicker"/>. An
/// adapter never decides identity.
/// </remarks>
public sealed class EvviviaDatePickerModel
{
    /// <summary>
    /// The selected date, or <c>null</c> when nothing is selected yet.
    /// </summary>
    public DateOnly? Date { get; init; }

    /// <summary>
    /// Raised with the picked date, or <c>null</c> when the user clears or removes the value.
    /// </summary>
    public EventCallback<DateOnly?> DateChanged { get; init; }

    /// <summary>
    /// The earliest selectable day, inclusive. Resolved by the marker - ten years
    /// either side of today unless overridden.
    /// </summary>
    public DateTime Min { get; init; }

    /// <summary>
    /// The latest selectable day, inclusive.
    /// </summary>
    public DateTime Max { get; init; }

    /// <summary>
    /// Mutes the picker and drops it from the tab order.
    /// </summary>
    public bool Disabled { get; init; }

    /// <summary>
    /// Space-separated element ids to link as <c>aria-describedby</c>. The adapter
    /// forwards the string.
    /// </summary>
    public string? DescribedBy { get; init; }

    /// <summary>
    /// True when the rendered status is invalid.
    /// </summary>
    public bool IsInvalid { get; init; }

    /// <summary>
    /// True when a value must be chosen before the surrounding form can be submitted.
    /// </summary>
    public bool Required { get; init; }

    /// <summary>
    /// Caller attributes, already guarded by the marker, spread onto the element before
    /// the adapter writes its own.
    /// </summary>
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; init; }

    /// <summary>
    /// The .NET date format the control displays.
    /// </summary>
    public string Format { get; init; } = "dd-MM-yyyy";

    /// <summary>
    /// The control's width as a CSS length; <c>auto</c> leaves it at its natural size.
    /// </summary>
    public string Width { get; init; } = "200px";

    /// <summary>
    /// The element <c>id</c>, already resolved by the marker. An adapter renders this
    /// verbatim - it never invents one, and it never reads the caller's attributes for
    /// it, which is what lets the marker refuse an <c>id</c> written there instead.
    /// </summary>
    public string InputId { get; init; } = string.Empty;
}
