using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brateria.Components.Components.EvviviaTable;

/// <summary>
/// The branch lines that indent a treegrid row, drawn from the node's
/// ancestry. A purely visual companion to <see cref="EvviviaTreeToggle"/>.
/// </summary>
public class EvviviaTreeRails : ComponentBase
{
    /// <summary>
    /// The node's depth. A root node is level 1 and rails nothing at all;
    /// each level draws one more branch slot of fixed width.
    /// </summary>
    [Parameter, EditorRequired] public int Level { get; set; } = 1;

    /// <summary>
    /// Whether each ancestor line continues below this node, as seen from the
    /// node's own row. An ancestor that is the last of its siblings draws
    /// nothing below itself, so its <c>true</c> would leave a dangling line.
    /// </summary>
    [Parameter] public IReadOnlyList<bool> Continues { get; set; } = System.Array.Empty<bool>();

    /// <summary>Whether this is the last sibling — the elbow then rounds off.</summary>
    [Parameter] public bool Last { get; set; }

    /// <summary>Extra classes (utilities only).</summary>
    [Parameter] public string? Class { get; set; }

    // ─── Derived values ───────────────────────────────────────────────────────

    private int SlotCount => System.Math.Max(0, Level - 1);

    private string CssClass => string.Join(" ", new[]
    {
        "evvivia-tree-rails",
        Class,
    }.Where(c => !string.IsNullOrWhiteSpace(c)));

    /// <summary>
    /// For example, Level 3 gives two slots. Slot 1 is the elbow, and slot 0 draws a line only if
    /// Continues[0] is true.
    /// </summary>
    private string SlotClass(int slot)
    {
        // The node's own slot is its elbow; every other slot is an ancestor
        // line, which draws only while that ancestor continues below.
        if (slot == SlotCount - 1)
        {
            return Last ? "evvivia-tree-rails__slot evvivia-tree-rails__slot--branch evvivia-tree-rails__slot--last" : "evvivia-tree-rails__slot evvivia-tree-rails__slot--branch";
        }

        // A Continues list shorter than the ancestor slots is allowed: missing entries draw
        // nothing.
        return slot < Continues.Count && Continues[slot]
            ? "evvivia-tree-rails__slot evvivia-tree-rails__slot--line"
            : "evvivia-tree-rails__slot";
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", CssClass);
        // Hidden from assistive tech because the rails are decoration; the toggle carries the
        // state.
        builder.AddAttribute(2, "aria-hidden", "true");

        // Level 1 or lower gives zero slots, leaving an empty span.
        for (var slot = 0; slot < SlotCount; slot++)
        {
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", SlotClass(slot));
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
