using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brateria.Components.Components.EvviviaTable;

/// <summary>
/// A flex-scroll layout table, with sticky header and a scrollable body.
/// See DATA-003 and DATA-004.
/// </summary>
public class EvviviaTable : ComponentBase
{
    /// <summary>
    /// The table's caption. Required: it is what a screen reader announces.
    /// It is visually hidden — <see cref="Title"/> is the visible label.
    /// </summary>
    [Parameter, EditorRequired] public string Caption { get; set; } = string.Empty;

    /// <summary>
    /// The scrollable region's accessible label. A scrollable region has no
    /// visible label of its own, so this is what is announced when it
    /// receives keyboard focus.
    /// </summary>
    [Parameter] public string? ScrollLabel { get; set; }

    // ─ Toolbar ────────────────────────────────────────────────────────────────

    /// <summary>The toolbar's heading, typically a count.</summary>
    [Parameter] public string? Title { get; set; }

    /// <summary>Secondary heading text beside the title.</summary>
    [Parameter] public string? Meta { get; set; }

    /// <summary>Toolbar controls, rendered after the title and meta text.</summary>
    [Parameter] public RenderFragment? Toolbar { get; set; }

    // ─ Content ────────────────────────────────────────────────────────────────

    /// <summary>Column definitions (<c>EvviviaTableColumn</c>) followed by rows (<c>EvviviaTableRow</c>).</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>For example pagination, rendered below the scroll area.</summary>
    [Parameter] public RenderFragment? Footer { get; set; }

    /// <summary>
    /// Whether the first column is a selection checkbox. A CSS class only —
    /// the cell itself is still an <c>EvviviaTableCell</c> holding a
    /// <c>EvviviaCheckbox</c>.
    /// </summary>
    [Parameter] public bool HasSelectionColumn { get; set; }

    /// <summary>
    /// Whether the last column holds actions. A CSS class only — the cell is
    /// still an <c>EvviviaTableCell</c>.
    /// </summary>
    [Parameter] public bool HasActionColumn { get; set; }

    /// <summary>Render as a treegrid, indenting rows with <c>EvviviaTreeRails</c>.</summary>
    [Parameter] public bool TreeGrid { get; set; }

    /// <summary>Extra classes on the root element (utilities only).</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// The toolbar div is rendered only when it has something to show. A Title or Meta that is
    /// whitespace counts as absent.
    /// </summary>
    private bool HasToolbar =>
        !string.IsNullOrWhiteSpace(Title) || !string.IsNullOrWhiteSpace(Meta) || Toolbar is not null;

    /// <summary>
    /// If no ScrollLabel is set, the label is built from the caption. For example, Caption
    /// "Facturen" gives "Facturen, horizontaal scrollbaar".
    /// </summary>
    private string EffectiveScrollLabel =>
        !string.IsNullOrWhiteSpace(ScrollLabel) ? ScrollLabel! : $"{Caption}, horizontaal scrollbaar";

    /// <summary>
    /// Null and blank entries are dropped so the class list has no stray spaces. For example,
    /// TreeGrid plus HasActionColumn gives "evvivia-table evvivia-table--tree evvivia-table--actions-last".
    /// </summary>
    private string CssClass => string.Join(" ", new[]
    {
        "evvivia-table",
        TreeGrid ? "evvivia-table--tree" : null,
        HasSelectionColumn ? "evvivia-table--select-first" : null,
        HasActionColumn ? "evvivia-table--actions-last" : null,
        Class,
    }.Where(c => !string.IsNullOrWhiteSpace(c)));

    /// <summary>
    /// Sequence numbers are fixed per call site, even inside conditional branches, so the diff
    /// lines up regardless of which optional parts render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CssClass);

        if (HasToolbar)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "evvivia-table__toolbar");

            // This wrapper renders whenever the toolbar does, even if only Toolbar is set. That
            // keeps the actions in second position.
            builder.OpenElement(4, "div");
            if (!string.IsNullOrWhiteSpace(Title))
            {
                builder.OpenElement(5, "strong");
                builder.AddAttribute(6, "class", "evvivia-table__title");
                builder.AddContent(7, Title);
                builder.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(Meta))
            {
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "class", "evvivia-table__meta");
                builder.AddContent(10, Meta);
                builder.CloseElement();
            }
            builder.CloseElement();

            if (Toolbar is not null)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "evvivia-table__actions");
                builder.AddContent(13, Toolbar);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "evvivia-table__scroll");
        // The group role gives the aria-label an element to name. Tabindex 0 puts the region in
        // the tab order so keyboard users can focus it and scroll it.
        builder.AddAttribute(16, "role", "group");
        builder.AddAttribute(17, "tabindex", "0");
        builder.AddAttribute(18, "aria-label", EffectiveScrollLabel);

        builder.OpenElement(19, "table");
        builder.AddAttribute(20, "class", "evvivia-table__table");
        // A null value leaves the attribute off, so a plain table keeps its implicit table role.
        builder.AddAttribute(21, "role", TreeGrid ? "treegrid" : null);

        // HTML requires the caption to be the first child of the table, before anything
        // ChildContent renders.
        builder.OpenElement(22, "caption");
        builder.AddAttribute(23, "class", "evvivia-sr-only");
        builder.AddContent(24, Caption);
        builder.CloseElement();

        builder.AddMarkupContent(25, "\n\n            ");
        builder.AddContent(26, ChildContent);

        builder.CloseElement();
        builder.CloseElement();

        // The footer is a sibling of the scroll region, not inside it, so it does not scroll with
        // the body.
        if (Footer is not null)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "evvivia-table__footer");
            builder.AddContent(29, Footer);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
