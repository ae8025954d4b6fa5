using Microsoft.AspNetCore.Components;

namespace Brateria.Components.Components.EvviviaCheckbox;

/// <summary>
/// What an <see cref="IEvviviaAdapter{TModel}">adapter</see> needs to draw the box, wire it
/// to its state, and hand an unforeseen attribute on to the element itself.
/// </summary>
/// <remarks>
/// <see cref="Id"/> arrives already resolved by <see cref="EvviviaCheckbox"/> - the marker's
/// <c>Id</c>, by default an <c>evvivia-checkbox-&lt;guid&gt;</c> minted there. Resolving in the
/// marker rather than in each adapter is what gives the control its one identity.
/// </remarks>
public sealed class EvviviaCheckboxModel
{
    /// <summary>
    /// True when the box is checked. Ignored while <see cref="Indeterminate"/> is true.
    /// </summary>
    public bool Value { get; init; }

    /// <summary>
    /// Raised with the state the click should move to.
    /// </summary>
    public EventCallback<bool> ValueChanged { get; init; }

    /// <summary>
    /// Mutes the checkbox and stops interaction. Defaults to false.
    /// </summary>
    public bool Disabled { get; init; }

    /// <summary>
    /// The visible row copy next to the checkbox. Defaults to <c>null</c>.
    /// </summary>
    public string? Label { get; init; }

    /// <summary>
    /// Accessible name when there is no visible label.
    /// Defaults to <c>null</c>.
    /// </summary>
    public string? AriaLabel { get; init; }

    /// <summary>
    /// The preference's impact copy under the label. Turns the row into a card.
    /// Defaults to <c>null</c>.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// True when children have conflicting values. A visual, browser-rendered state:
    /// it removes the checkmark until the user clicks, which makes it true.
    /// </summary>
    public bool Indeterminate { get; init; }

    /// <summary>
    /// True when the checkbox must be selected.
    /// </summary>
    public bool Required { get; init; }

    /// <summary>
    /// Space-separated element ids to link as <c>aria-describedby</c>, or <c>null</c>.
    /// </summary>
    public string? DescribedBy { get; init; }

    /// <summary>
    /// The element <c>id</c>, already resolved by the marker - see the class summary.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Attributes with no parameter of their own, spread onto the input before the
    /// adapter writes its own.
    /// </summary>
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; init; }

    /// <summary>
    /// The marker's visual state projected into the three values the platform checkbox
    /// can render honestly.
    /// </summary>
    public EvviviaCheckState State =>
        Indeterminate ? EvviviaCheckState.Indeterminate :
        Value ? EvviviaCheckState.Checked :
        EvviviaCheckState.Unchecked;

    /// <summary>
    /// The next value for a normal click. Indeterminate has a clear answer: checked.
    /// </summary>
    public bool NextValue => Indeterminate || !Value;

    /// <summary>
    /// The explicit ARIA contract. Indeterminate must be <c>mixed</c>; relying on the DOM
    /// property is not sufficient for every assistive technology.
    /// </summary>
    public string AriaChecked =>
        State == EvviviaCheckState.Indeterminate ? "mixed" :
        State == EvviviaCheckState.Checked ? "true" :
        "false";

    /// <summary>
    /// The platform token suffix for <see cref="Size"/>.
    /// </summary>
    public string SizeSuffix => Size switch
    {
        Styles.Size.Small => "sm",
        Styles.Size.Large => "lg",
        _ => "md",
    };

    /// <summary>
    /// Small, medium, or large physical dimensions.
    /// </summary>
    public Styles.Size Size { get; init; } = Styles.Size.Medium;
}
