/*
 * Renders a searchable single-value picker: a text input with the combobox role over a popover
 * listbox. It relies on inherited members for the query text, the open state, the active index and
 * the filtered VisibleOptions. This class adds the selected Value: it decides what the input
 * shows, which option counts as selected, and what choosing or clearing raises. Value is never set
 * here, because ChooseAsync and ClearSelectionAsync only call ValueChanged, so the parent must
 * bind Value for a choice to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.EvviviaListbox;
using Brateria.Components.Components.Icons;
using Brateria.Components.Components.EvviviaIconButton;
using Brateria.Components.Models;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaCombobox;

public class EvviviaCombobox<TValue> : EvviviaFilterableListboxBase<TValue>
{
    [Parameter] public TValue? Value { get; set; }

    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }

    [Parameter] public string Placeholder { get; set; } = "Zoeken...";

    /// <summary>
    /// The first match wins, so with duplicate values the earliest option is taken; no match gives
    /// null.
    /// </summary>
    private EvviviaOption<TValue>? SelectedOption => Options.FirstOrDefault(o => EqualityComparer<TValue>.Default.Equals(o.Value, Value));

    /// <summary>
    /// While the user is typing, the input echoes the raw text. Otherwise it shows the selected
    /// option's label, e.g. "Noord" when Value matches that option, or an empty string when nothing
    /// matches.
    /// </summary>
    protected override string QueryText => QueryIsUserInput ? RawQuery : SelectedOption?.Label ?? string.Empty;

    /// <summary>
    /// With the panel open, the control enabled and Class null, this yields "evvivia-combobox
    /// evvivia-popover evvivia-popover--open".
    /// </summary>
    private string RootClass => string.Join(" ", new[] { "evvivia-combobox", "evvivia-popover", IsOpen ? "evvivia-popover--open" : null, IsDisabled ? "evvivia-combobox--disabled" : null, Class }.Where(c => !string.IsNullOrWhiteSpace(c)));

    protected override IReadOnlyList<string> ReservedAttributes { get; } = EvviviaListboxHostBase<TValue>.ReservedOnFilterInput;

    protected override bool IsSelected(EvviviaOption<TValue> item) => EqualityComparer<TValue>.Default.Equals(item.Value, Value);

    /// <summary>
    /// The query is reset before the parent is notified. The component keeps no copy of the chosen
    /// value, so what the input shows next depends on the Value the parent passes back.
    /// </summary>
    protected override async Task ChooseAsync(EvviviaOption<TValue> item)
    {
        ResetQuery();
        await ValueChanged.InvokeAsync(item.Value);
    }

    /// <summary>
    /// Raises default(TValue), which is null for reference and nullable types but 0 for int.
    /// IsSelected would then match an option whose Value is 0.
    /// </summary>
    protected override Task ClearSelectionAsync() => ValueChanged.InvokeAsync(default);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", RootClass);
        builder.AddElementReferenceCapture(2, element => RootElement = element);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "evvivia-combobox__control evvivia-input");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "evvivia-combobox__search");
        builder.AddAttribute(8, "aria-hidden", "true");
        builder.OpenComponent<EvviviaIconView>(9);
        builder.AddComponentParameter(10, "Icon", EvviviaIcons.Search);
        builder.AddComponentParameter(11, "Size", EvviviaIconSize.Small);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(12, "\n\n        ");

        builder.OpenElement(13, "input");
        // Caller attributes are added first so that the explicit attributes below win any name
        // clash; Blazor keeps the later attribute with the same name.
        builder.AddMultipleAttributes(14, GuardedAttributes);
        builder.AddAttribute(15, "id", ControlId);
        builder.AddAttribute(16, "class", "evvivia-combobox__input");
        builder.AddAttribute(17, "type", "text");
        builder.AddAttribute(18, "role", "combobox");
        builder.AddAttribute(19, "autocomplete", "off");
        builder.AddAttribute(20, "aria-autocomplete", "list");
        // Written as strings because a bool false would drop the attribute, while ARIA needs an
        // explicit "false".
        builder.AddAttribute(21, "aria-expanded", IsOpen ? "true" : "false");
        builder.AddAttribute(22, "aria-controls", PanelId);
        // A null value while closed removes the attribute, so no id points into a panel that is
        // not rendered.
        builder.AddAttribute(23, "aria-activedescendant", IsOpen ? ActiveOptionId : null);
        builder.AddAttribute(24, "aria-labelledby", FieldLabelledBy);
        builder.AddAttribute(25, "aria-label", EffectiveAriaLabel);
        builder.AddAttribute(26, "aria-describedby", FieldDescribedBy);
        builder.AddAttribute(27, "aria-invalid", FieldAriaInvalid);
        builder.AddAttribute(28, "placeholder", Placeholder);
        builder.AddAttribute(29, "value", QueryText);
        builder.AddAttribute(30, "disabled", IsDisabled);
        builder.AddAttribute(31, "required", FieldIsRequired);
        builder.AddAttribute(32, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInputAsync));
        builder.AddAttribute(33, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDownAsync));
        builder.CloseElement();

        // The clear button's label is fixed text rather than a parameter.
        if (ShowClear)
        {
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "evvivia-combobox__clear");
            builder.OpenComponent<EvviviaIconButton.EvviviaIconButton>(36);
            builder.AddComponentParameter(37, "Icon", EvviviaIcons.Close);
            builder.AddComponentParameter(38, "Label", "Selectie wissen");
            builder.AddComponentParameter(39, "Variant", EvviviaVariant.Quiet);
            builder.AddComponentParameter(40, "Size", Size.Small);
            builder.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create(this, ClearAsync));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();

        // The panel and its listbox exist in the DOM only while the combobox is open. With
        // popover="manual", the browser does not close the panel by itself on outside clicks or
        // Escape.
        if (IsOpen)
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "evvivia-popover__panel");
            builder.AddAttribute(44, "popover", "manual");
            builder.AddElementReferenceCapture(45, element => PanelElement = element);
            builder.OpenComponent<EvviviaListbox.EvviviaListbox<TValue>>(46);
            builder.AddComponentParameter(47, "Id", PanelId);
            builder.AddComponentParameter(48, "Options", VisibleOptions);
            // IsSelected and OptionId are passed as delegates, so the listbox asks this component
            // about each option instead of holding its own selection state.
            builder.AddComponentParameter(49, "IsSelected", new Func<EvviviaOption<TValue>, bool>(IsSelected));
            builder.AddComponentParameter(50, "OptionId", new Func<int, string>(OptionId));
            builder.AddComponentParameter(51, "ActiveIndex", ActiveIndex);
            builder.AddComponentParameter(52, "Loading", Loading);
            builder.AddComponentParameter(53, "EmptyText", ResolvedEmptyText);
            builder.AddComponentParameter(54, "AriaLabel", AriaLabel);
            // A choice in the listbox goes to the inherited ChooseOptionAsync rather than straight
            // to ChooseAsync.
            builder.AddComponentParameter(55, "OnChoose", EventCallback.Factory.Create<EvviviaOption<TValue>>(this, ChooseOptionAsync));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
