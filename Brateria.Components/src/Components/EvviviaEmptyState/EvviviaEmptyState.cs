/*
 * Renders a placeholder block with a status symbol, a title, and an optional description and
 * action area. The symbol comes from Icon when one is given, otherwise from Status. The symbol's
 * modifier class always follows Status, even when a custom Icon replaces the default symbol.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Components.Icons;
using Brateria.Components.Extensions;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaEmptyState;

public class EvviviaEmptyState : ComponentBase
{
    [Parameter, EditorRequired] public string Title { get; set; } = string.Empty;
    [Parameter] public string? Description { get; set; }
    [Parameter] public EvviviaStatus Status { get; set; } = EvviviaStatus.Success;
    [Parameter] public EvviviaIcon? Icon { get; set; }
    [Parameter] public RenderFragment? Action { get; set; }
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// An explicit Icon takes priority, and otherwise Status maps to its icon, with Success as the
    /// default status.
    /// </summary>
    private EvviviaIcon Symbol => Icon ?? Status.ToIcon();
    /// <summary>
    /// The suffix comes from Status.GetValue(), so it tracks Status even if Icon overrides the
    /// symbol.
    /// </summary>
    private string SymbolClass => "evvivia-empty-state__symbol evvivia-empty-state__symbol--" + Status.GetValue();

    /// <summary>
    /// A null or whitespace Class is filtered out, so with no Class the result is exactly
    /// "evvivia-empty-state" with no trailing space.
    /// </summary>
    private string CssClass => string.Join(" ", new[]
        {
            "evvivia-empty-state",
            Class
        }
        .Where(c => !string.IsNullOrWhiteSpace(c)));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CssClass);

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", SymbolClass);
        // The symbol is decorative, so screen readers skip it and read the title.
        builder.AddAttribute(4, "aria-hidden", "true");
        builder.OpenComponent<EvviviaIconView>(5);
        builder.AddComponentParameter(6, "Icon", Symbol);
        builder.AddComponentParameter(7, "Size", EvviviaIconSize.Large);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(8, "h3");
        builder.AddAttribute(9, "class", "evvivia-component-title evvivia-empty-state__title");
        builder.AddContent(10, Title);
        builder.CloseElement();

        // A whitespace-only description is treated like null and produces no paragraph.
        if (!string.IsNullOrWhiteSpace(Description))
        {
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "evvivia-empty-state__description");
            builder.AddContent(13, Description);
            builder.CloseElement();
        }

        if (Action is not null)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "evvivia-empty-state__action");
            builder.AddContent(16, Action);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
