using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brateria.Components.Components.EvviviaCard;

/// <summary>
/// A plain container: a div carrying evvivia-card plus any caller classes, with an optional width.
/// </summary>
public class EvviviaCard : ComponentBase
{
    /// <summary>
    /// The content to render inside the card.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Width of the card as a CSS length (px, %, em, rem...).
    /// </summary>
    [Parameter]
    public string Width { get; set; } = "auto";

    /// <summary>
    /// Additional CSS class(es) applied to the outer container.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Null style leaves the attribute off, so auto applies no inline width.
    /// </summary>
    private string? Style => Width == "auto" ? null : $"width: {Width};";

    /// <summary>
    /// A blank Class is dropped, so the result is "evvivia-card" with no trailing space.
    /// </summary>
    private string CssClass => string.Join(" ", new[] { "evvivia-card", Class }
        .Where(c => !string.IsNullOrWhiteSpace(c)));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CssClass);
        builder.AddAttribute(2, "style", Style);
        builder.AddContent(3, ChildContent);
        builder.CloseElement();
    }
}
