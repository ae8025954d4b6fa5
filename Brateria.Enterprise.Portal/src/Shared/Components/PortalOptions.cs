/*
 * Turns sequences into EvviviaOption lists for the select components. Each helper returns an array
 * and treats a null source as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Components.Models;

namespace Brateria.Enterprise.Portal.Shared.Components;

public static class PortalOptions
{
    /// <summary>
    /// A null option labelled with a dash always comes first so the choice can be cleared. With two
    /// items the result has three options, and with null items only the dash option.
    /// </summary>
    public static IReadOnlyList<EvviviaOption<TValue?>> Optional<TItem, TValue>(
        IEnumerable<TItem> items,
        Func<TItem, TValue> value,
        Func<TItem, string> label)
        where TValue : struct
    {
        return new[]
        {
            new EvviviaOption<TValue?>(null, "—")
        }
        .Concat(
            items?.Select(item => new EvviviaOption<TValue?>(
                value(item), label(item))) ?? Array.Empty<EvviviaOption<TValue?>>())
        .ToArray();
    }

    /// <summary>
    /// Labels come from ToString, and a null value gets an empty label.
    /// </summary>
    public static IReadOnlyList<EvviviaOption<T>> From<T>(IEnumerable<T> values)
        => values?.Select(value => new EvviviaOption<T>(value, value?.ToString() ?? ""))
            .ToArray() ?? Array.Empty<EvviviaOption<T>>();

    public static IReadOnlyList<EvviviaOption<TValue>> From<TItem, TValue>(
        IEnumerable<TItem> items,
        Func<TItem, TValue> value,
        Func<TItem, string> label)
        => items?.Select(item => new EvviviaOption<TValue>(value(item), label(item)))
            .ToArray() ?? [];
}
