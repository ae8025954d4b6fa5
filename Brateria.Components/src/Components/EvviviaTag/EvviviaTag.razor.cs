using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.Icons;
using Brateria.Components.Components.EvviviaIconButton;
using Brateria.Components.Extensions;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaTag;

/// <summary>
/// Filter/state tag: a label with an optional remove button.
/// </summary>
/// <remarks>
/// <para>
/// Plain CSS, no JavaScript: the <c>.evvivia-tag</c> box, with the
/// <c>.evvivia-tag--selected</c> and <c>.evvivia-tag--disabled</c> modifier classes
/// as the styling hook.
/// </para>
/// <para>
/// <b>Tag vs. chip</b> is driven by <see cref="Selected"/>. Leave it at its
/// default (<c>false</c>) for a plain tag; set it to mark the tag as selected.
/// Either way the tag itself is display-only.
/// </para>
/// <para>
/// Accessibility: a removable tag's remove affordance is a dedicated
/// <c>EvviviaIconButton</c> (accessible name <see cref="RemoveLabel"/>), a
/// sibling of the label rather than nested inside another interactive
/// element. Focus order is label text first, then remove.
/// </para>
/// <para>
/// Disabled tag: the tag carries the <c>.evvivia-tag--disabled</c> class and,
/// when removable, its remove button is disabled too.
/// </para>
/// </remarks>
public class EvviviaTag : ComponentBase
{
    /// <summary>
    /// The tag's visible label. Ignored when <see cref="ChildContent"/> is set
    /// (a tag body then renders arbitrary content instead of a plain label).
    /// </summary>
    [Parameter]
    public string? Text { get; set; }


    /// <summary>
    /// Custom tag body, shown instead of <see cref="Text"/> when set.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }


    /// <summary>
    /// Marks the tag as selected (e.g. a data table's active filter chip).
    /// Default <c>false</c>.
    /// </summary>
    [Parameter]
    public bool Selected { get; set; }


    /// <summary>Whether this is a <c>Removable</c> tag, adding a remove button.</summary>
    [Parameter]
    public bool Removable { get; set; }


    /// <summary>
    /// The remove button's accessible name. When null/whitespace, falls back
    /// to <c>Filter {Text} verwijderen</c>, or <c>Filter verwijderen</c> when
    /// there is no text either.
    /// </summary>
    [Parameter]
    public string? RemoveLabel { get; set; }


    /// <summary>
    /// Invoked when the remove button is pressed. The click is stopped at the
    /// remove button's wrapper, so it doesn't also reach the tag itself.
    /// </summary>
    [Parameter]
    public EventCallback OnRemove { get; set; }


    /// <summary>
    /// Disables the whole tag: both its disabled styling and, for a
    /// removable tag, the remove button.
    /// </summary>
    [Parameter]
    public bool Disabled { get; set; }


    /// <summary>Extra CSS classes appended to the tag's own class string.</summary>
    [Parameter]
    public string? Class { get; set; }


    /// <summary>
    /// Browser-native <c>title</c> tooltip for the tag's label. Only set when
    /// plain <see cref="Text"/> is shown, not custom <see cref="ChildContent"/>;
    /// otherwise the attribute is omitted entirely.
    /// </summary>
    private string? TitleAttribute => ChildContent is null ? Text : null;


    /// <summary>
    /// A null or whitespace RemoveLabel falls back. With Text "Open" this gives "Filter Open
    /// verwijderen". With Text null or "  " it gives "Filter verwijderen".
    /// </summary>
    private string EffectiveRemoveLabel => string.IsNullOrWhiteSpace(RemoveLabel)
        ? (string.IsNullOrWhiteSpace(Text) ? "Filter verwijderen" : $"Filter {Text} verwijderen")
        : RemoveLabel!;


    /// <summary>
    /// Whitespace entries, including a blank Class, are dropped. For example, Selected + Disabled +
    /// Class "x" gives "evvivia-tag evvivia-tag--selected evvivia-tag--disabled x".
    /// </summary>
    private string CssClass => string.Join(" ", new[]
    {
        "evvivia-tag",
        Selected ? "evvivia-tag--selected" : null,
        Disabled ? "evvivia-tag--disabled" : null,
        Class
    }.Where(c => !string.IsNullOrWhiteSpace(c)));


    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "class", CssClass);

        // The label holds only the text (or custom body); the remove button
        // is its sibling inside the whole-tag wrapper above.
        __builder.OpenElement(2, "span");
        __builder.AddAttribute(3, "class", "evvivia-tag__label");
        // A null TitleAttribute omits the title, so custom content never gets a tooltip taken from
        // Text.
        __builder.AddAttribute(4, "title", TitleAttribute);

        // ChildContent wins even when Text is also set.
        if (ChildContent is not null)
        {
            __builder.AddContent(5, ChildContent);
        }
        else
        {
            __builder.AddContent(6, Text);
        }

        __builder.CloseElement();

        if (Removable)
        {
            __builder.OpenElement(7, "span");
            __builder.AddAttribute(8, "class", "evvivia-tag__remove");
            // Keeps the remove click from bubbling up to the tag itself.
            WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 9, "onclick", true);
            __builder.OpenComponent<EvviviaIconButton.EvviviaIconButton>(10);
            __builder.AddComponentParameter(11, "Icon", EvviviaIcons.Close);
            __builder.AddComponentParameter(12, "Label", EffectiveRemoveLabel);
            __builder.AddComponentParameter(13, "Variant", EvviviaVariant.Quiet);
            __builder.AddComponentParameter(14, "Size", Size.Small);
            __builder.AddComponentParameter(15, "Radius", Radius.Full);
            // The remove button is disabled together with the tag, so a disabled tag renders no
            // active remove control.
            __builder.AddComponentParameter(16, "Disabled", Disabled);
            __builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create(this, OnRemove));
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
