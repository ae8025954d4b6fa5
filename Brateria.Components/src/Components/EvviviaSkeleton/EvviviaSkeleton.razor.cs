using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Extensions;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaSkeleton;

/// <summary>
/// Loading placeholder, CSS only (no JavaScript): a plain
/// <c>&lt;span&gt;</c> with <c>width</c>/<c>height</c> set from the
/// Width/Height parameters.
/// </summary>
/// <remarks>
/// <para>
/// <c>Width</c>/<c>Height</c> genuinely are a user-input dimension (any CSS
/// length: percent, absolute, viewport-relative, ...), so they are written as
/// an inline <c>style</c>, since no fixed class list can enumerate "any CSS
/// length".
/// </para>
/// <para>
/// Decorative (<c>aria-hidden="true"</c>): the surrounding content
/// provides the loading context.
/// </para>
/// </remarks>
public class EvviviaSkeleton : ComponentBase
{
    /// <summary>
    /// Bounding-box shape class (<see cref="SkeletonShape.Rectangle"/> or
    /// <see cref="SkeletonShape.Circle"/>), not the shimmer animation: that
    /// lives on the base <c>.evvivia-skeleton</c> class and runs independently
    /// of this.
    /// </summary>
    [Parameter]
    public SkeletonShape Shape { get; set; }


    /// <summary>
    /// Any CSS length (width) -- a user-input dimension, not a styling
    /// convention; see the type remarks.
    /// </summary>
    [Parameter]
    public string Width { get; set; } = "100%";


    /// <summary>
    /// Any CSS length (height) -- a user-input dimension, not a styling
    /// convention; see the type remarks. Ignored for shape Text, which keeps
    /// its line height. For shape Circle it sets both axes; null leaves
    /// height to the shape's class, or for a circle to <see cref="Width"/>.
    /// </summary>
    [Parameter]
    public string? Height { get; set; }


    /// <summary>
    /// Extra CSS classes appended to the skeleton's own class string --
    /// composed with, not overriding, the shape classes.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }


    /// <summary>
    /// Class is composed after the shape class, so it adds to the shape styling rather than
    /// replacing it.
    /// </summary>
    private string CssClass => string.Join(" ", new[]
    {
        "evvivia-skeleton",
        $"evvivia-skeleton--{Shape.GetValue()}",
        Class
    }.Where(c => !string.IsNullOrWhiteSpace(c)));


    // A circle uses one size for both axes: Height when given, otherwise
    // Width. Any other shape but Text uses Height when provided, otherwise
    // whatever the element gets from its .evvivia-skeleton--{shape} class.
    private string SizeStyle => Shape == SkeletonShape.Circle
        ? $"height: {Height ?? Width}; width: {Height ?? Width};"
        : $"width: {Width};" + (Shape != SkeletonShape.Text && !string.IsNullOrWhiteSpace(Height)
            ? $" height: {Height};"
            : string.Empty);


    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", CssClass);
        // For example, Circle with Width "40px" and no Height gives "height: 40px; width: 40px;".
        // Rectangle with Height "1rem" gives "width: 100%; height: 1rem;". Text with any Height
        // gives only "width: 100%;".
        builder.AddAttribute(2, "style", SizeStyle);
        // The skeleton is always hidden from assistive technology, whatever its shape or size.
        builder.AddAttribute(3, "aria-hidden", "true");
        builder.CloseElement();
    }
}
