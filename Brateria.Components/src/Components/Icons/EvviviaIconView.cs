/*
 * Draws one icon as an svg element holding a single path. The svg uses a 24 by 24 view box, no
 * fill, and a round-capped stroke in the current text colour. Its size comes from a CSS modifier,
 * and it is hidden from assistive technology.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Extensions;

namespace Brateria.Components.Components.Icons;

/// <summary>
/// Draws an <see cref="EvviviaIcon"/> as inline SVG. Decorative: the control around it carries the
/// accessible name.
/// </summary>
public class EvviviaIconView : ComponentBase
{
    [Parameter, EditorRequired] public EvviviaIcon Icon { get; set; }

    [Parameter] public EvviviaIconSize Size { get; set; } = EvviviaIconSize.Medium;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        // GetValue gives the modifier, so Medium yields "evvivia-icon evvivia-icon--medium".
        builder.AddAttribute(1, "class", "evvivia-icon evvivia-icon--" + Size.GetValue());
        builder.AddAttribute(2, "data-icon", Icon.Name);
        builder.AddAttribute(3, "viewBox", "0 0 24 24");
        builder.AddAttribute(4, "fill", "none");
        builder.AddAttribute(5, "stroke", "currentColor");
        builder.AddAttribute(6, "stroke-width", "2");
        builder.AddAttribute(7, "stroke-linecap", "round");
        builder.AddAttribute(8, "stroke-linejoin", "round");
        builder.AddAttribute(9, "aria-hidden", "true");
        builder.AddAttribute(10, "focusable", "false");
        builder.OpenElement(11, "path");
        builder.AddAttribute(12, "d", Icon.Path);
        builder.CloseElement();
        builder.CloseElement();
    }
}
