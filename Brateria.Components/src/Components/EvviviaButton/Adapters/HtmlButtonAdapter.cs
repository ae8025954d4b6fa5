/*
 * Renders an EvviviaButtonModel as a native button, or as an anchor when the model's Href is not
 * blank. The derived properties turn the model into an inert flag, an icon size and a class list.
 * BuildRenderTree adds the pass-through attributes first, then the adapter's own attributes, then
 * a content span that holds a spinner or an icon followed by the label. Clicks go through
 * ClickAsync, which drops them while the button is disabled or loading.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.Icons;
using Brateria.Components.Extensions;
using Brateria.Components.Styles;
using Brateria.Components.UiProviders;

namespace Brateria.Components.Components.EvviviaButton.Adapters;

/// <summary>
/// The reference button adapter: a native <c>button</c>, or an <c>a</c> when the model has an Href.
/// </summary>
public class HtmlButtonAdapter : ComponentBase, IEvviviaAdapter<EvviviaButtonModel>
{
    [Parameter]
    public EvviviaButtonModel Model { get; set; } = null!;

    /// <summary>A loading button is as inert as a disabled one.</summary>
    private bool Inert => Model.Disabled || Model.IsLoading;

    /// <summary>
    /// Small and Large map across directly, and every other size falls back to the medium icon.
    /// </summary>
    private EvviviaIconSize IconSize => Model.Size switch
    {
        Size.Small => EvviviaIconSize.Small,
        Size.Large => EvviviaIconSize.Large,
        _ => EvviviaIconSize.Medium
    };

    /// <summary>
    /// Where drops the null entries. For example, a primary, medium, medium-radius button that is
    /// not loading gives "evvivia-button evvivia-button--primary evvivia-button--medium
    /// evvivia-radius-medium".
    /// </summary>
    private string CssClass => string.Join(" ",
        new[]
        {
            "evvivia-button",
            "evvivia-button--" + Model.Variant.GetValue(),
            "evvivia-button--" + Model.Size.GetValue(),
            "evvivia-radius-" + Model.Radius.GetValue(),
            Model.IsIconOnly ? "evvivia-button--icon-only" : null,
            Model.IsLoading ? "evvivia-button--loading" : null
        }.Where(c => !string.IsNullOrWhiteSpace(c)));

    /// <summary>
    /// Inert is checked again when the click arrives, so a click that lands after the button turned
    /// inert never reaches OnClick.
    /// </summary>
    private Task ClickAsync() => Inert ? Task.CompletedTask : Model.OnClick.InvokeAsync();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An Href that is only whitespace counts as none and gives a native button.
        var link = !string.IsNullOrWhiteSpace(Model.Href);

        builder.OpenElement(0, link ? "a" : "button");
        builder.AddMultipleAttributes(1, Model.AdditionalAttributes);
        if (link)
        {
            // A disabled link has no href, so it cannot be followed.
            builder.AddAttribute(2, "href", Inert ? null : Model.Href);
            // A null value leaves the attribute out, so aria-disabled is rendered only while the
            // link is inert.
            builder.AddAttribute(3, "aria-disabled", Inert ? "true" : null);
        }
        else
        {
            // Without an explicit type, a button inside a form would submit it.
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "disabled", Inert);
            // Only the native button gets a click handler, because the anchor acts through its
            // href.
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));
        }
        builder.AddAttribute(7, "class", CssClass);
        builder.AddAttribute(8, "title", Model.ToolTip);
        // The label is needed only for icon-only buttons. Otherwise the visible text names the
        // button.
        builder.AddAttribute(9, "aria-label", Model.IsIconOnly ? Model.AriaLabel : null);
        builder.AddAttribute(10, "aria-busy", Model.IsLoading ? "true" : null);

        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "evvivia-button__content");
        // While loading, the spinner takes the icon's place. The label still follows it.
        if (Model.IsLoading)
        {
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "evvivia-button__spinner");
            builder.AddAttribute(15, "aria-hidden", "true");
            builder.CloseElement();
        }
        else if (Model.Icon is { } icon)
        {
            builder.OpenComponent<EvviviaIconView>(16);
            builder.AddComponentParameter(17, "Icon", icon);
            builder.AddComponentParameter(18, "Size", IconSize);
            builder.CloseComponent();
        }
        // The label span is skipped for icon-only buttons and for text that is blank.
        if (!Model.IsIconOnly && !string.IsNullOrWhiteSpace(Model.Text))
        {
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "evvivia-button__label");
            builder.AddContent(21, Model.Text);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
