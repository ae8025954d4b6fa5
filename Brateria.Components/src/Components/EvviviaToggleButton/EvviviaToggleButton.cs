/*
 * Renders one native button whose aria-pressed mirrors Selected. A click reports the opposite
 * value through SelectedChanged without changing Selected itself, so the parent must pass the new
 * value back. Caller attributes are written first, then the button's own; the content span holds
 * an optional icon followed by ChildContent or Text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.Icons;
using Brateria.Components.Extensions;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaToggleButton;

/// <summary>
/// A two-state button with a persistent <c>Selected</c> state, reported
/// through <c>aria-pressed</c>.
/// </summary>
public class EvviviaToggleButton : ComponentBase
{
    /// <summary>
    /// Attribute names the component writes itself, passed to Guard along with the caller's
    /// attributes.
    /// </summary>
    private static readonly string[] Reserved =
        ["class", "type", "title", "disabled", "aria-pressed", "aria-label"];

    /// <summary>
    /// Visible text. Omit this and <see cref="ChildContent"/> for an
    /// icon-only button, which is named by <see cref="Label"/>.
    /// </summary>
    [Parameter] public string? Text { get; set; }

    /// <summary>Label content shown instead of <see cref="Text"/>.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Whether the button is currently on.</summary>
    [Parameter] public bool Selected { get; set; }

    /// <summary>Invoked with the new state when the user activates it.</summary>
    [Parameter] public EventCallback<bool> SelectedChanged { get; set; }

    [Parameter] public EvviviaVariant Variant { get; set; }
    [Parameter] public Size Size { get; set; } = Size.Medium;
    [Parameter] public Radius Radius { get; set; } = Radius.Medium;
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// An icon shown beside <c>Text</c>, or alone on an icon-only button.
    /// </summary>
    [Parameter] public EvviviaIcon? Icon { get; set; }

    /// <summary>Accessible name for an icon-only button.</summary>
    [Parameter] public string? Label { get; set; }

    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    private IReadOnlyDictionary<string, object>? GuardedAttributes =>
        EvviviaAttributes.Guard(AdditionalAttributes, "EvviviaToggleButton", Reserved);

    /// <summary>
    /// Icon-only depends on the label alone, not on Icon: Text of null or whitespace such as "  "
    /// with no ChildContent counts as icon-only even when Icon is null.
    /// </summary>
    private bool IsIconOnly => ChildContent is null && string.IsNullOrWhiteSpace(Text);

    /// <summary>
    /// Label is used only when there is no visible label; with Text "Save", Label is ignored and
    /// aria-label and title are left off.
    /// </summary>
    private string? AriaLabelValue => IsIconOnly ? Label : null;

    private EvviviaIconSize IconSize => Size switch
    {
        Size.Small => EvviviaIconSize.Small,
        Size.Large => EvviviaIconSize.Large,
        _ => EvviviaIconSize.Medium
    };

    private string CssClass => string.Join(" ",
        new[]
        {
            "evvivia-button",
            "evvivia-button--" + Variant.GetValue(),
            "evvivia-button--" + Size.GetValue(),
            "evvivia-radius-" + Radius.GetValue(),
            IsIconOnly ? "evvivia-button--icon-only" : null
        }.Where(c => !string.IsNullOrWhiteSpace(c)));

    /// <summary>
    /// Disabled is checked here as well as through the disabled attribute, so a click that reaches
    /// the handler on a disabled button raises nothing.
    /// </summary>
    private Task ToggleAsync()
    {
        return Disabled ? Task.CompletedTask : SelectedChanged.InvokeAsync(!Selected);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        // Caller attributes go first, so the component's attributes written after them take
        // precedence when names collide.
        builder.AddMultipleAttributes(1, GuardedAttributes);
        builder.AddAttribute(2, "type", "button");
        builder.AddAttribute(3, "class", CssClass);
        // Written as the strings "true" or "false" because a bool false would leave aria-pressed
        // off the element instead of stating the unpressed state.
        builder.AddAttribute(4, "aria-pressed", Selected ? "true" : "false");
        // A null value leaves aria-label, and title below, off the element.
        builder.AddAttribute(5, "aria-label", AriaLabelValue);
        builder.AddAttribute(6, "title", AriaLabelValue);
        builder.AddAttribute(7, "disabled", Disabled);
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "evvivia-button__content");

        if (Icon is { } icon)
        {
            builder.OpenComponent<EvviviaIconView>(11);
            builder.AddComponentParameter(12, "Icon", icon);
            builder.AddComponentParameter(13, "Size", IconSize);
            builder.CloseComponent();
        }

        // ChildContent wins over Text; when both are set, Text is not rendered.
        if (ChildContent is not null)
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "evvivia-button__label");
            builder.AddContent(16, ChildContent);
            builder.CloseElement();
        }
        else if (!string.IsNullOrWhiteSpace(Text))
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "evvivia-button__label");
            builder.AddContent(19, Text);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
