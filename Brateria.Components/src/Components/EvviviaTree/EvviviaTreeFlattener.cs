/*
 * Turns a nested item hierarchy into the depth-first list of rows visible under a set of expanded
 * keys. Each row records its level, its 1-based position among its siblings, its parent key and
 * ancestor-continuation flags.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Components.Components.EvviviaTree;

internal static class EvviviaTreeFlattener
{
    // Pure, so the markup stays a flat list and never embeds mutable state.
    public static List<EvviviaTreeLine<TItem>> Flatten<TItem>(
        IReadOnlyList<TItem> items,
        Func<TItem, IReadOnlyList<TItem>?>? children,
        Func<TItem, string>? key,
        IReadOnlySet<string>? expanded)
    {
        var lines = new List<EvviviaTreeLine<TItem>>();

        // A null items, children or key argument yields an empty list instead of an exception.
        if (items == null || children == null || key == null) return lines;

        Walk(items, level: 1, parentKey: null, ancestors: Array.Empty<bool>(),
            lines, children, key, expanded);

        return lines;
    }

    private static void Walk<TItem>(
        IReadOnlyList<TItem> siblings,
        int level,
        string? parentKey,
        bool[] ancestors,
        List<EvviviaTreeLine<TItem>> rows,
        Func<TItem, IReadOnlyList<TItem>?> children,
        Func<TItem, string> key,
        IReadOnlySet<string>? expanded)
    {
        for (var i = 0; i < siblings.Count; i++)
        {
            var item = siblings[i];
            var itemKey = key(item);
            var isLast = i == siblings.Count - 1;

            var itemChildren = children(item);
            var hasChildren = itemChildren is { Count: > 0 };
            // A null expanded set leaves every row collapsed, and an expanded key is ignored for
            // an item with null or empty children.
            var isExpanded = hasChildren && expanded != null && expanded.Contains(itemKey);

            rows.Add(new EvviviaTreeLine<TItem>(
                item, itemKey, level, siblings.Count, i + 1, parentKey, ancestors,
                isLast, hasChildren, isExpanded));

            if (isExpanded)
            {
                // Entry d is true when the ancestor at depth d+1 has later siblings. With roots A
                // and B both expanded, A's children get [true] and B's get [false]. A fresh array
                // per child level stops one branch from changing another's flags.
                var childAncestors = new bool[ancestors.Length + 1];
                System.Array.Copy(ancestors, childAncestors, ancestors.Length);
                childAncestors[ancestors.Length] = !isLast;

                Walk(itemChildren!, level + 1, itemKey, childAncestors,
                    rows, children, key, expanded);
            }
        }
    }
}
