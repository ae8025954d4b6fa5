/*
 * Renders a `ul` with role `listbox` from an option list the host has already prepared, in one of
 * three states: skeleton placeholders while loading, an empty message when there are no options,
 * or the options themselves with optional group headings. Selection, the active highlight and
 * element ids come in as a delegate, an index and an id function, so the same markup serves single
 * and multi select and only `aria-multiselectable` differs. A click on an option only raises
 * `OnChoose` with that option; what the choice means is up to the host.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.Icons;
using Brateria.Components.Models;

namespace Brateria.Components.Components.EvviviaListbox;

/// <summary>
/// The visual portion of a listbox and nothing else.
/// </summary>
/// <remarks>
/// <para>
/// Renders options from plain data the host has already filtered, and tells it
/// about clicks. It does not track focus, attach keyboard libraries, open or
/// close anything, or know whether it is single or multi select.
/// </para>
/// <para>
/// The option is chosen on <c>click</c>, not <c>mousedown</c>.
/// </para>
/// </remarks>
public class EvviviaListbox<TValue> : ComponentBase
{
    [Parameter, EditorRequired]
    public string Id { get; set; } = string.Empty;

    [Parameter, EditorRequired]
    public IReadOnlyList<EvviviaOption<TValue>> Options { get; set; } = Array.Empty<EvviviaOption<TValue>>();

    /// <summary>
    /// Called once per option on every render, so it should be cheap; the default reports every
    /// option as unselected.
    /// </summary>
    [Parameter, EditorRequired]
    public Func<EvviviaOption<TValue>, bool> IsSelected { get; set; } = _ => false;

    /// <summary>Resolves the id of an option by its index, so combobox implementations share ids with the host.</summary>
    [Parameter, EditorRequired]
    public Func<int, string> OptionId { get; set; } = i => i.ToString();

    /// <summary>
    /// Compared with each option's position in `Options`, so -1 or any index outside the list
    /// highlights nothing.
    /// </summary>
    [Parameter]
    public int ActiveIndex { get; set; } = -1;

    [Parameter]
    public bool Multiple { get; set; }

    /// <summary>
    /// Takes precedence over the other states: while true, only the skeleton row renders, even when
    /// `Options` has entries.
    /// </summary>
    [Parameter]
    public bool Loading { get; set; }

    /// <summary>
    /// Shown only when not loading and `Options` is empty.
    /// </summary>
    [Parameter]
    public string EmptyText { get; set; } = "Geen resultaten";

    [Parameter]
    public string? AriaLabel { get; set; }

    [Parameter]
    public EventCallback<EvviviaOption<TValue>> OnChoose { get; set; }

    /// <summary>
    /// Null modifiers are dropped by the whitespace filter, so a selected, active, enabled option
    /// gets "evvivia-listbox__option evvivia-listbox__option--selected
    /// evvivia-listbox__option--active".
    /// </summary>
    private string OptionClass(EvviviaOption<TValue> option, bool selected, bool active) =>
        string.Join(" ", new[]
        {
            "evvivia-listbox__option",
            selected ? "evvivia-listbox__option--selected" : null,
            active ? "evvivia-listbox__option--active" : null,
            option.Disabled ? "evvivia-listbox__option--disabled" : null,
        }.Where(c => !string.IsNullOrWhiteSpace(c)));

    /// <summary>
    /// Each sequence number is tied to one position in this method, so the renderer can match
    /// elements between renders; reusing a number at another position changes which elements get
    /// reused.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "ul");
        __builder.AddAttribute(1, "class", "evvivia-listbox");
        __builder.AddAttribute(2, "id", Id);
        __builder.AddAttribute(3, "role", "listbox");
        // A null value leaves the attribute out, so single select renders no
        // `aria-multiselectable` at all rather than "false".
        __builder.AddAttribute(4, "aria-multiselectable", Multiple ? "true" : null);
        __builder.AddAttribute(5, "aria-label", AriaLabel);

        if (Loading)
        {
            __builder.OpenElement(6, "li");
            __builder.AddAttribute(7, "class", "evvivia-listbox__status");
            __builder.AddAttribute(8, "role", "presentation");
            // The three skeleton spans are hidden from assistive technology; only their visual
            // placeholder remains.
            __builder.AddAttribute(9, "aria-hidden", "true");
            for (var skeleton = 0; skeleton < 3; skeleton++)
            {
                __builder.AddMarkupContent(10, "<span class=\"evvivia-listbox__skeleton\"></span>");
            }
            __builder.CloseElement();
        }
        else if (Options.Count == 0)
        {
            __builder.OpenElement(11, "li");
            __builder.AddAttribute(12, "class", "evvivia-listbox__status evvivia-listbox__empty");
            __builder.AddAttribute(13, "role", "presentation");
            __builder.AddContent(14, EmptyText);
            __builder.CloseElement();
        }
        else
        {
            // A heading is emitted only when an option's non-blank group differs from the last
            // heading. Groups A, A, B, A therefore give headings A, B, A. An option with no group
            // does not reset the tracker, so A, none, A gives a single A heading.
            string? currentGroup = null;
            for (var index = 0; index < Options.Count; index++)
            {
                var optionIndex = index;
                // `option` is declared inside the loop body, so each click lambda captures its own
                // option rather than the last one.
                var option = Options[optionIndex];
                var selected = IsSelected(option);
                var active = optionIndex == ActiveIndex;

                if (option.Group != currentGroup && !string.IsNullOrWhiteSpace(option.Group))
                {
                    currentGroup = option.Group;
                    __builder.OpenElement(15, "li");
                    __builder.AddAttribute(16, "class", "evvivia-listbox__group");
                    __builder.AddAttribute(17, "role", "presentation");
                    __builder.AddContent(18, option.Group);
                    __builder.CloseElement();
                }

                __builder.OpenElement(19, "li");
                // The id comes from the host's function, so the host can refer to the same element
                // by index.
                __builder.AddAttribute(20, "id", OptionId(optionIndex));
                __builder.AddAttribute(21, "class", OptionClass(option, selected, active));
                __builder.AddAttribute(22, "role", "option");
                // `aria-selected` is always written as "true" or "false", while `aria-disabled` is
                // left out entirely when the option is enabled.
                __builder.AddAttribute(23, "aria-selected", selected ? "true" : "false");
                __builder.AddAttribute(24, "aria-disabled", option.Disabled ? "true" : null);
                __builder.AddAttribute(25, "title", option.Label);
                // The handler is attached to every option, disabled or not, so the `OnChoose`
                // handler decides whether a disabled choice counts.
                __builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnChoose.InvokeAsync(option)));

                __builder.OpenElement(27, "span");
                __builder.AddAttribute(28, "class", "evvivia-listbox__icon");
                // The icon span is emitted even without an icon; only its content is optional.
                if (option.Icon is { } icon)
                {
                    __builder.OpenComponent<EvviviaIconView>(29);
                    __builder.AddComponentParameter(30, "Icon", icon);
                    __builder.AddComponentParameter(31, "Size", EvviviaIconSize.Small);
                    __builder.CloseComponent();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(32, "\n                ");

                __builder.OpenElement(33, "span");
                __builder.AddAttribute(34, "class", "evvivia-listbox__text");
                __builder.OpenElement(35, "span");
                __builder.AddAttribute(36, "class", "evvivia-listbox__label");
                __builder.AddContent(37, option.Label);
                __builder.CloseElement();
                // The description span appears only for a non-blank description.
                if (!string.IsNullOrWhiteSpace(option.Description))
                {
                    __builder.OpenElement(38, "span");
                    __builder.AddAttribute(39, "class", "evvivia-listbox__description");
                    __builder.AddContent(40, option.Description);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(41, "\n                ");

                __builder.OpenElement(42, "span");
                __builder.AddAttribute(43, "class", "evvivia-listbox__check");
                // The check span is always present; the check icon inside it appears only for a
                // selected option.
                if (selected)
                {
                    __builder.OpenComponent<EvviviaIconView>(44);
                    __builder.AddComponentParameter(45, "Icon", EvviviaIcons.Check);
                    __builder.AddComponentParameter(46, "Size", EvviviaIconSize.Small);
                    __builder.CloseComponent();
                }
                __builder.CloseElement();

                __builder.CloseElement();
            }
        }

        __builder.CloseElement();
    }
}
