/*
 * Renders a multi-value select. The control row holds removable tags with a "+N meer" overflow
 * marker, a text combobox input, an optional clear button and a chevron, and while open a popover
 * panel holds the listbox. The parent's Values list is copied into a hash set whenever parameters
 * arrive, so each selection check is a set lookup. Every change (toggle, tag removal, Backspace,
 * clear) builds a new list and raises ValuesChanged instead of changing Values, so the shown
 * selection only moves once the parent passes the new list back. Input, key and choice events go
 * through the inherited handlers, with the overrides here changing Backspace, choosing and the
 * first highlighted option.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.Icons;
using Brateria.Components.Components.EvviviaListbox;
using Brateria.Components.Components.EvviviaTag;
using Brateria.Components.Models;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaMultiSelect;

/// <summary>
/// A multi-value select component built from plain Blazor HTML primitives:
/// selected tags in a single form control, a filter input, and an owned
/// listbox popover (a <c>popover="manual"</c> panel). The listbox supplies the
/// filter/keyboard/selection behavior through the shared filterable listbox
/// base; this component owns the multi-select shell (tag row, tag
/// removal, hidden-tag overflow).
/// </summary>
public class EvviviaMultiSelectOf<TValue> : EvviviaFilterableListboxBase<TValue>
{
    /// <summary>
    /// Filled by the element reference capture on the input during render, so
    /// HandleControlClickAsync can focus it only after the first render.
    /// </summary>
    private ElementReference _input;
    /// <summary>
    /// A copy of Values, rebuilt in OnParametersSet; IsSelected reads only this set.
    /// </summary>
    private HashSet<TValue> _selected = new();

    /// <summary>The selected values.</summary>
    [Parameter]
    public IReadOnlyList<TValue> Values { get; set; } = System.Array.Empty<TValue>();

    /// <summary>Raised with the new full list when a value is added or removed.</summary>
    [Parameter]
    public EventCallback<IReadOnlyList<TValue>> ValuesChanged { get; set; }

    /// <summary>Placeholder shown while nothing is selected and nothing is typed.</summary>
    [Parameter]
    public string Placeholder { get; set; } = "Maak een keuze";

    /// <summary>
    /// Caps the number of selected values shown as tags; the rest fold into a
    /// <c>+N meer</c> overflow marker. <c>null</c> (default) shows every tag.
    /// </summary>
    [Parameter]
    public int? MaxVisibleTags { get; set; }

    // A checkbox list stays open while checking several options (APG).
    protected override bool ClosesOnSelect => false;

    /// <summary>
    /// Rebuilds the set from the parent's current Values on every parameter update; duplicate
    /// values in Values end up as one entry.
    /// </summary>
    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        var selected = new HashSet<TValue>();
        foreach (var value in Values)
        {
            selected.Add(value);
        }

        _selected = selected;
    }

    /// <summary>
    /// Keeps Options order, not Values order, and a value with no matching option yields no tag.
    /// </summary>
    private List<EvviviaOption<TValue>> SelectedOptions =>
        Options.Where(IsSelected).ToList();

    private List<EvviviaOption<TValue>> VisibleTags
    {
        get
        {
            var selected = SelectedOptions;
            // With MaxVisibleTags 2 and five selected options, the first two become tags and
            // HiddenTagCount is 3; a negative cap, or a count at or below the cap, shows all tags.
            return MaxVisibleTags is int max && max >= 0 && selected.Count > max
                ? selected.Take(max).ToList()
                : selected;
        }
    }

    private int HiddenTagCount => SelectedOptions.Count - VisibleTags.Count;

    /// <summary>
    /// Labels of the options past the visible tags, joined by commas, shared by the overflow title
    /// and the screen-reader text.
    /// </summary>
    private string HiddenTagsTitle => string.Join(", ", SelectedOptions.Skip(VisibleTags.Count).Select(o => o.Label));

    /// <summary>
    /// Counts matching options, so Values holding no known option still show the placeholder.
    /// </summary>
    private string InputPlaceholder => SelectedOptions.Count == 0 ? Placeholder : null;

    /// <summary>
    /// Counts Values, not shown tags; three values give "Alle 3 selecties wissen", zero or one
    /// gives the singular text.
    /// </summary>
    private string ClearAllLabel => Values.Count > 1
        ? $"Alle {Values.Count} selecties wissen"
        : "Selectie wissen";

    /// <summary>
    /// Blank entries are dropped, so a closed, enabled control with no Class gets
    /// "evvivia-multiselect evvivia-popover".
    /// </summary>
    private string RootClass => string.Join(" ", new[]
    {
        "evvivia-multiselect",
        "evvivia-popover",
        IsOpen ? "evvivia-popover--open" : null,
        IsDisabled ? "evvivia-multiselect--disabled" : null,
        Class
    }.Where(c => !string.IsNullOrWhiteSpace(c)));

    private static string RemoveLabel(EvviviaOption<TValue> option) => option.Label + " verwijderen";

    protected override IReadOnlyList<string> ReservedAttributes =>
        EvviviaListboxHostBase<TValue>.ReservedOnFilterInput;

    /// <summary>
    /// Looks up the option's value with the default equality of TValue.
    /// </summary>
    protected override bool IsSelected(EvviviaOption<TValue> item) => _selected.Contains(item.Value);

    /// <summary>
    /// Choosing an option toggles it in the list instead of replacing the selection.
    /// </summary>
    protected override Task ChooseAsync(EvviviaOption<TValue> item) => ToggleValueAsync(item);

    /// <summary>
    /// Reports an empty list; the tags disappear only after the parent passes that list back.
    /// </summary>
    protected override Task ClearSelectionAsync() => ValuesChanged.InvokeAsync(System.Array.Empty<TValue>());

    /// <summary>
    /// Backspace drops the last entry of Values, which can differ from the last shown tag because
    /// tags follow Options order; it returns without calling the base so the key is not handled
    /// twice.
    /// </summary>
    protected override async Task HandleKeyDownAsync(KeyboardEventArgs args)
    {
        // Backspace on an empty filter removes the last selected tag.
        if (!IsDisabled && args.Key == "Backspace" && QueryText.Length == 0 && Values.Count > 0)
        {
            var remaining = Values.ToList();
            remaining.RemoveAt(remaining.Count - 1);
            await ValuesChanged.InvokeAsync(remaining);
            return;
        }

        await base.HandleKeyDownAsync(args);
    }

    private Task ToggleValueAsync(EvviviaOption<TValue> option)
    {
        var values = Values.ToList();
        // Remove returns false when the value is absent, so the same call decides between removing
        // and adding; only the first matching entry is removed.
        if (!values.Remove(option.Value))
        {
            values.Add(option.Value);
        }

        // Does not touch _selected; the new list comes back through Values.
        return ValuesChanged.InvokeAsync(values);
    }

    private async Task HandleControlClickAsync()
    {
        // A disabled control neither focuses nor opens.
        if (IsDisabled)
        {
            return;
        }

        // Clicking anywhere on the control focuses the filter input
        // and opens the popover when it is closed.
        await _input.FocusAsync();
        // Opens only when closed, so clicking an open control just refocuses the input and leaves
        // the panel open.
        if (!IsOpen)
        {
            await OpenAsync();
        }
    }

    protected override int InitialActiveIndex()
    {
        // Start on the first selected option (APG), else the first enabled option.
        var selectedIndex = VisibleOptions.ToList().FindIndex(IsSelected);
        // The index is within the filtered VisibleOptions; when the filter hides every selected
        // option it falls back to the first enabled one.
        return selectedIndex >= 0 ? selectedIndex : FirstEnabledIndex();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", RootClass);
        builder.AddElementReferenceCapture(2, element => RootElement = element);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "evvivia-multiselect__control evvivia-input");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleControlClickAsync));

        // The tag container is left out entirely when no option is selected.
        if (SelectedOptions.Count > 0)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "evvivia-multiselect__tags");
            foreach (var option in VisibleTags)
            {
                var current = option;
                builder.OpenComponent<EvviviaTag.EvviviaTag>(8);
                builder.AddComponentParameter(9, "Text", current.Label);
                builder.AddComponentParameter(10, "Removable", true);
                builder.AddComponentParameter(11, "RemoveLabel", RemoveLabel(current));
                builder.AddComponentParameter(12, "Disabled", IsDisabled);
                // The option is selected when shown as a tag, so toggling it removes it.
                builder.AddComponentParameter(13, "OnRemove", EventCallback.Factory.Create(this, () => ToggleValueAsync(current)));
                builder.CloseComponent();
            }

            if (HiddenTagCount > 0)
            {
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "class", "evvivia-tag evvivia-multiselect__overflow");
                builder.AddAttribute(16, "title", HiddenTagsTitle);

                // The short "+N meer" is hidden from assistive technology; the sr-only span below
                // reads the count together with the hidden labels.
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "aria-hidden", "true");
                builder.AddContent(19, "+");
                builder.AddContent(20, HiddenTagCount);
                builder.AddContent(21, " meer");
                builder.CloseElement();

                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "evvivia-sr-only");
                builder.AddContent(24, "en ");
                builder.AddContent(25, HiddenTagCount);
                builder.AddContent(26, " meer: ");
                builder.AddContent(27, HiddenTagsTitle);
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(28, "input");
        // Added before the explicit attributes, which win when a name collides.
        builder.AddMultipleAttributes(29, GuardedAttributes);
        builder.AddAttribute(30, "id", ControlId);
        builder.AddAttribute(31, "class", "evvivia-multiselect__input");
        builder.AddAttribute(32, "type", "text");
        builder.AddAttribute(33, "role", "combobox");
        builder.AddAttribute(34, "autocomplete", "off");
        builder.AddAttribute(35, "aria-autocomplete", "list");
        builder.AddAttribute(36, "aria-expanded", IsOpen ? "true" : "false");
        builder.AddAttribute(37, "aria-controls", PanelId);
        // Points at the active option only while the panel is open and the option exists in the
        // render tree.
        builder.AddAttribute(38, "aria-activedescendant", IsOpen ? ActiveOptionId : null);
        builder.AddAttribute(39, "aria-labelledby", FieldLabelledBy);
        builder.AddAttribute(40, "aria-label", EffectiveAriaLabel);
        builder.AddAttribute(41, "aria-describedby", FieldDescribedBy);
        builder.AddAttribute(42, "aria-invalid", FieldAriaInvalid);
        builder.AddAttribute(43, "placeholder", InputPlaceholder);
        builder.AddAttribute(44, "value", QueryText);
        builder.AddAttribute(45, "disabled", IsDisabled);
        builder.AddAttribute(46, "required", FieldIsRequired);
        builder.AddAttribute(47, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleInputAsync));
        builder.AddAttribute(48, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDownAsync));
        builder.AddElementReferenceCapture(49, element => _input = element);
        builder.CloseElement();

        if (ShowClear)
        {
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "evvivia-multiselect__clear");
            // Stops the click from reaching the control's onclick, which would otherwise refocus
            // the input and open the panel after clearing.
            builder.AddEventStopPropagationAttribute(52, "onclick", true);
            builder.OpenComponent<EvviviaIconButton.EvviviaIconButton>(53);
            builder.AddComponentParameter(54, "Icon", EvviviaIcons.Close);
            builder.AddComponentParameter(55, "Label", ClearAllLabel);
            builder.AddComponentParameter(56, "Variant", EvviviaVariant.Quiet);
            builder.AddComponentParameter(57, "Size", Size.Small);
            builder.AddComponentParameter(58, "Disabled", IsDisabled);
            builder.AddComponentParameter(59, "OnClick", EventCallback.Factory.Create(this, ClearAsync));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(60, "span");
        builder.AddAttribute(61, "class", "evvivia-select__indicator");
        builder.OpenComponent<EvviviaIconView>(62);
        builder.AddComponentParameter(63, "Icon", EvviviaIcons.ChevronDown);
        builder.AddComponentParameter(64, "Size", EvviviaIconSize.Small);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        // The panel and listbox exist only while open; PanelElement is captured each time it is
        // rendered.
        if (IsOpen)
        {
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "evvivia-popover__panel");
            builder.AddAttribute(67, "popover", "manual");
            builder.AddElementReferenceCapture(68, element => PanelElement = element);
            builder.OpenComponent<EvviviaListbox.EvviviaListbox<TValue>>(69);
            builder.AddComponentParameter(70, "Id", PanelId);
            builder.AddComponentParameter(71, "Options", VisibleOptions);
            // The listbox checks selection through this component's set, so it stays in step with
            // the tags.
            builder.AddComponentParameter(72, "IsSelected", new Func<EvviviaOption<TValue>, bool>(IsSelected));
            builder.AddComponentParameter(73, "OptionId", new Func<int, string>(OptionId));
            builder.AddComponentParameter(74, "ActiveIndex", ActiveIndex);
            builder.AddComponentParameter(75, "Multiple", true);
            builder.AddComponentParameter(76, "Loading", Loading);
            builder.AddComponentParameter(77, "EmptyText", ResolvedEmptyText);
            builder.AddComponentParameter(78, "AriaLabel", AriaLabel);
            builder.AddComponentParameter(79, "OnChoose", EventCallback.Factory.Create<EvviviaOption<TValue>>(this, ChooseOptionAsync));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
