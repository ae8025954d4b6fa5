/*
 * Renders a select-style combobox. It draws a trigger that shows the selected option's label, or
 * the placeholder when nothing matches, and, while open, a popover panel holding an EvviviaListbox
 * of the visible options. Selection is not stored here: ChooseAsync only raises ValueChanged, and
 * on each render the shown option is looked up again by matching Value against Options. Open
 * state, ids, keyboard handling and the guarded attributes come from the base class; this class
 * supplies the markup and the selection rules.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.Icons;
using Brateria.Components.Components.EvviviaListbox;
using Brateria.Components.Models;

namespace Brateria.Components.Components.EvviviaSelect;

/// <summary>
/// Chooses a value from a fixed set of options in a popover.
/// </summary>
/// <typeparam name="TValue">Type of the options.</typeparam>
/// <remarks>
/// Implements the requirements of the
/// <see href="https://www.w3.org/WAI/ARIA/apg/patterns/combobox/">combobox pattern</see> together with <see href="https://www.w3.org/WAI/ARIA/apg/patterns/listbox/">listbox</see>.
/// </remarks>
public class EvviviaSelect<TValue> : EvviviaListboxHostBase<TValue>
{
    /// <summary>
    /// Gets or sets the text that the setting shows when nothing has been selected.
    /// </summary>
    /// <remarks>
    /// Must be explanatory, such as "Kies een onderwerp".
    /// </remarks>
    [Parameter]
    public string Placeholder { get; set; } = "Maak een keuze";

    /// <summary>
    /// Gets or sets the selected value.
    /// </summary>
    [Parameter]
    public TValue? Value { get; set; }

    [Parameter]
    public EventCallback<TValue?> ValueChanged { get; set; }

    /// <summary>
    /// Returns the first option whose Value equals Value under the default comparer, or null when
    /// none match. A Value that is not among Options therefore shows the placeholder, and with
    /// duplicate values the first option wins.
    /// </summary>
    private EvviviaOption<TValue>? SelectedOption =>
        Options.FirstOrDefault(o => EqualityComparer<TValue>.Default.Equals(o.Value, Value));

    private bool HasValue => SelectedOption is not null;

    private string DisplayText => SelectedOption?.Label ?? Placeholder;

    private string ValueClass =>
        HasValue ? "evvivia-select__value" : "evvivia-select__value evvivia-select__value--placeholder";

    /// <summary>
    /// These are exactly the attributes that BuildRenderTree writes on the trigger element itself.
    /// </summary>
    protected override IReadOnlyList<string> ReservedAttributes { get; } =
        new[]
        {
            "id", "class", "role", "tabindex", "aria-haspopup", "aria-expanded",
            "aria-controls", "aria-activedescendant", "aria-disabled",
            "aria-label", "aria-labelledby", "aria-describedby", "aria-invalid", "aria-required"
        };

    /// <summary>
    /// Null and blank entries are dropped before joining. For example, a closed, enabled select
    /// with Class "wide" gives "evvivia-select evvivia-popover wide".
    /// </summary>
    private string RootClass => string.Join(
        " ",
        new[]
        {
            "evvivia-select", "evvivia-popover", IsOpen ? "evvivia-popover--open" : null,
            IsDisabled ? "evvivia-select--disabled" : null, Class
        }.Where(c => !string.IsNullOrWhiteSpace(c)));

    /// <summary>
    /// Uses the same comparison as SelectedOption, so the option marked in the listbox agrees with
    /// the trigger text.
    /// </summary>
    protected override bool IsSelected(EvviviaOption<TValue> item) =>
        EqualityComparer<TValue>.Default.Equals(item.Value, Value);

    /// <summary>
    /// Only notifies the parent; the trigger text changes once the parent passes the new Value back
    /// in.
    /// </summary>
    protected override Task ChooseAsync(EvviviaOption<TValue> item) =>
        ValueChanged.InvokeAsync(item.Value);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", RootClass);
        builder.AddElementReferenceCapture(2, value => RootElement = value);
        builder.OpenElement(3, "div");
        // The caller's attributes are added first so that the fixed attributes after them take
        // precedence when names collide.
        builder.AddMultipleAttributes(4, GuardedAttributes);
        builder.AddAttribute(5, "id", ControlId);
        builder.AddAttribute(6, "class", "evvivia-select__trigger evvivia-input");
        builder.AddAttribute(7, "role", "combobox");
        // A tabindex of -1 takes a disabled trigger out of the tab order while keeping it in the
        // markup.
        builder.AddAttribute(8, "tabindex", IsDisabled ? -1 : 0);
        builder.AddAttribute(9, "aria-haspopup", "listbox");
        builder.AddAttribute(10, "aria-expanded", IsOpen ? "true" : "false");
        builder.AddAttribute(11, "aria-controls", PanelId);
        // The attribute is left off while the panel is closed, because the option ids it refers to
        // only exist inside the open panel.
        builder.AddAttribute(12, "aria-activedescendant", IsOpen ? ActiveOptionId : null);
        builder.AddAttribute(13, "aria-labelledby", FieldLabelledBy);
        builder.AddAttribute(14, "aria-label", EffectiveAriaLabel);
        builder.AddAttribute(15, "aria-describedby", FieldDescribedBy);
        builder.AddAttribute(16, "aria-invalid", FieldAriaInvalid);
        builder.AddAttribute(17, "aria-required", FieldAriaRequired);
        builder.AddAttribute(18, "aria-disabled", IsDisabled ? "true" : null);
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
        builder.AddAttribute(20, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDownAsync));
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", ValueClass);
        builder.AddContent(23, DisplayText);
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n        ");
        builder.OpenElement(25, "span");
        builder.AddAttribute(26, "class", "evvivia-select__indicator");
        builder.OpenComponent<EvviviaIconView>(27);
        builder.AddComponentParameter(28, nameof(EvviviaIconView.Icon), EvviviaIcons.ChevronDown);
        builder.AddComponentParameter(29, nameof(EvviviaIconView.Size), EvviviaIconSize.Small);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        // The panel and listbox are in the render tree only while open, so they are rebuilt each
        // time the popover opens.
        if (IsOpen)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "evvivia-popover__panel");
            builder.AddAttribute(32, "popover", "manual");
            builder.AddElementReferenceCapture(33, value => PanelElement = value);
            builder.OpenComponent<EvviviaListbox<TValue>>(34);
            builder.AddComponentParameter(35, "Id", PanelId);
            builder.AddComponentParameter(36, "Options", VisibleOptions);
            builder.AddComponentParameter(37, "IsSelected", (Func<EvviviaOption<TValue>, bool>)IsSelected);
            builder.AddComponentParameter(38, "OptionId", (Func<int, string>)OptionId);
            builder.AddComponentParameter(39, "ActiveIndex", ActiveIndex);
            builder.AddComponentParameter(40, "Loading", Loading);
            builder.AddComponentParameter(41, "EmptyText", EmptyText);
            builder.AddComponentParameter(42, "AriaLabel", AriaLabel);
            // A chosen option goes through the base class's ChooseOptionAsync rather than straight
            // to ChooseAsync.
            builder.AddComponentParameter(43, "OnChoose", EventCallback.Factory.Create<EvviviaOption<TValue>>(this, ChooseOptionAsync));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
