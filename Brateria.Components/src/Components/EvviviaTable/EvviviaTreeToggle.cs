using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.Icons;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaTable;

/// <summary>
/// Expands or collapses one node of an <see cref="EvviviaTable"/> with
/// <c>TreeGrid</c> enabled. Renders only a blank spacer when
/// <see cref="Leaf"/> is set.
/// </summary>
public class EvviviaTreeToggle : ComponentBase
{
    /// <summary>Whether the node's children are shown. Bind it for two-way use.</summary>
    [Parameter] public bool Expanded { get; set; }

    /// <summary>Notifies the parent that the node was toggled.</summary>
    [Parameter] public EventCallback<bool> ExpandedChanged { get; set; }

    /// <summary>
    /// A node that cannot be expanded. Renders as a literal blank spacer
    /// instead of a chevron, so the row's content column lines up with
    /// nodes that can expand.
    /// </summary>
    [Parameter] public bool Leaf { get; set; }

    /// <summary>The node's child count, shown beside the chevron when given.</summary>
    [Parameter] public int? Count { get; set; }

    /// <summary>Sm or Md. The toggle is never bigger than Md.</summary>
    [Parameter] public Size Size { get; set; }

    /// <summary>Names the node this toggle belongs to, for assistive tech.</summary>
    [Parameter, EditorRequired] public string Label { get; set; } = string.Empty;

    /// <summary>Extra classes (utilities only).</summary>
    [Parameter] public string? Class { get; set; }

    // ─── Derived values ───────────────────────────────────────────────────────

    private EvviviaIcon ChevronIcon => Expanded ? EvviviaIcons.ChevronDown : EvviviaIcons.ChevronRight;

    /// <summary>
    /// Medium and Large both map to the md modifier and every other size to sm. This is what caps
    /// the toggle at Md.
    /// </summary>
    private string CssClass => string.Join(" ", new[]
    {
        "evvivia-tree-toggle",
        Size is Size.Medium or Size.Large ? "evvivia-tree-toggle--md" : "evvivia-tree-toggle--sm",
        Leaf ? "evvivia-tree-toggle--leaf" : null,
        Class,
    }.Where(c => !string.IsNullOrWhiteSpace(c)));

    // ─── Event handlers ───────────────────────────────────────────────────────

    private async Task ToggleAsync()
    {
        // The local value is flipped before notifying. The chevron and aria-expanded then update
        // on the next render even when the parent does not bind Expanded.
        Expanded = !Expanded;
        await ExpandedChanged.InvokeAsync(Expanded);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A leaf is a hidden span, not a button, so it adds no tab stop. It keeps the same base
        // class, so its width matches a real toggle.
        if (Leaf)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", CssClass);
            builder.AddAttribute(2, "aria-hidden", "true");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(3, "button");
        // Without type="button", a toggle inside a form would submit it.
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", CssClass);
        // Always "true" or "false", never omitted, so an expandable node always exposes its state.
        builder.AddAttribute(6, "aria-expanded", Expanded ? "true" : "false");
        builder.AddAttribute(7, "aria-label", Label);
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "evvivia-tree-toggle__chevron");
        builder.AddAttribute(11, "aria-hidden", "true");
        builder.OpenComponent<EvviviaIconView>(12);
        builder.AddComponentParameter(13, "Icon", ChevronIcon);
        builder.AddComponentParameter(14, "Size", EvviviaIconSize.Small);
        builder.CloseComponent();
        builder.CloseElement();

        // Only null hides the count; a Count of 0 renders "0".
        if (Count is int count)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "evvivia-tree-toggle__count");
            builder.AddContent(17, count);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
