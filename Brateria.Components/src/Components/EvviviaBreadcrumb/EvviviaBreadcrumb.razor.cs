/*
 * Renders a breadcrumb trail as a labelled nav holding an ordered list, with one list item per
 * entry in Items. Every entry except the last becomes a standalone EvviviaLink when it has an
 * Href. The last entry is treated as the current page and is always plain text. An empty list
 * renders nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.Components.EvviviaLink;
using Brateria.Components.Models;

namespace Brateria.Components.Components.EvviviaBreadcrumb;

public class EvviviaBreadcrumb : ComponentBase
{
    [Parameter] public IReadOnlyList<EvviviaCrumb> Items { get; set; } = Array.Empty<EvviviaCrumb>();

    [Parameter] public string AriaLabel { get; set; } = "Kruimelpad";

    [Parameter] public string? Class { get; set; }

    private string CssClass => string.Join(" ", new[] { "evvivia-breadcrumb", Class }.Where(c => !string.IsNullOrWhiteSpace(c)));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty trail outputs no nav element, so no empty landmark appears. Items must not be
        // null, since Count is read directly.
        if (Items.Count == 0)
        {
            return;
        }

        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", CssClass);
        builder.AddAttribute(2, "aria-label", AriaLabel);
        builder.OpenElement(3, "ol");
        builder.AddAttribute(4, "class", "evvivia-breadcrumb__trail");

        for (var i = 0; i < Items.Count; i++)
        {
            var item = Items[i];
            // Position alone marks the current page. With three items, indexes 0 and 1 may be
            // links and index 2 gets aria-current.
            var current = i == Items.Count - 1;

            builder.OpenElement(5, "li");
            builder.AddAttribute(6, "class", "evvivia-breadcrumb__crumb");
            // A null value makes Blazor omit the attribute, so only the last item carries
            // aria-current="page".
            builder.AddAttribute(7, "aria-current", current ? "page" : null);
            // Crumbs with a blank Href fall back to a span. The current page also falls back to a
            // span even when it has an Href.
            if (!current && !string.IsNullOrWhiteSpace(item.Href))
            {
                builder.OpenComponent<EvviviaLink.EvviviaLink>(8);
                builder.AddComponentParameter(9, "Href", item.Href);
                builder.AddComponentParameter(10, "Text", item.Label);
                builder.AddComponentParameter(11, "Standalone", true);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(12, "span");
                builder.AddContent(13, item.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
