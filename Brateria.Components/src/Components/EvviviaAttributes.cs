namespace Brateria.Components.Components;

/// Guards a component's pass-through attributes against the names that component renders itself.
///
/// Blazor's last-attribute-wins means a stray pass-through attribute (a `class`, say) overrides
/// the one the component exists to render, with no "duplicate attribute" warning.
///
/// The rule: a reserved name is owned by the component it belongs to. A consumer that needs
/// different behaviour changes the component parameter, never the attribute.
internal static class EvviviaAttributes
{
    /// <summary>
    /// The lookup ignores case, as HTML attribute names do. A reserved name missing here still
    /// throws, just without advice.
    /// </summary>
    private static readonly Dictionary<string, string> Advice = new(StringComparer.OrdinalIgnoreCase)
    {
        ["id"] = "set the id parameter, or let the EvviviaField around it own the id",
        ["class"] = "use the Class parameter",
        ["style"] = "use the component's own width and size parameters",
        ["role"] = "the role is part of the component's contract",

        // Native control vocabulary: the component renders these itself.
        ["type"] = "use the Type parameter",
        ["value"] = "use the Value parameter",
        ["checked"] = "use the Value parameter",
        ["placeholder"] = "use the Placeholder parameter",
        ["rows"] = "use the Rows parameter",
        ["maxlength"] = "use the MaxLength parameter",
        ["readonly"] = "use the ReadOnly parameter",
        ["disabled"] = "use the Disabled parameter",
        ["required"] = "an EvviviaField's Required owns it",
        ["min"] = "use the Min parameter",
        ["max"] = "use the Max parameter",
        ["step"] = "use the Step parameter",
        ["inputmode"] = "it follows from Step; a decimal step offers a decimal keyboard",
        ["title"] = "use the ToolTip parameter",
        ["href"] = "use the Href parameter",
        ["tabindex"] = "the component manages its own focus order",

        // Accessibility attributes the component and its field wrapper own.
        ["aria-label"] = "use the AriaLabel parameter, and only outside an EvviviaField",
        ["aria-labelledby"] = "an EvviviaField's Label owns the accessible name",
        ["aria-describedby"] = "an EvviviaField's Help and Error own it",
        ["aria-invalid"] = "an EvviviaField's Error owns it",
        ["aria-required"] = "an EvviviaField's Required owns it",
        ["aria-busy"] = "use the IsLoading parameter",
        ["aria-checked"] = "use the Value parameter",
        ["aria-pressed"] = "use the Selected parameter",
        ["aria-expanded"] = "the component owns its own open state",
        ["aria-activedescendant"] = "the component owns its own active option",
        ["aria-controls"] = "the component owns the panel it controls",
        ["aria-haspopup"] = "the component owns the panel it controls"
    };

    public static IReadOnlyDictionary<string, object>? Guard(
        IReadOnlyDictionary<string, object>? attributes,
        string component,
        IReadOnlyList<string> reserved)
    {
        // Null or empty input is returned as is, so null stays null.
        if (attributes is null || attributes.Count == 0)
        {
            return attributes;
        }

        // Only the names in reserved are checked. Entries in Advice reserve nothing by themselves.
        // The first collision in reserved order throws.
        foreach (var name in reserved)
        {
            // The scan is case-insensitive, whatever comparer the incoming dictionary uses, so
            // "Class" collides with "class". The message quotes the consumer's own spelling.
            var collision = attributes.Keys.FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase));
            if (collision is null)
            {
                continue;
            }

            // Example: "EvviviaInput renders 'Class' itself and will not take it as a pass-through
            // attribute; use the Class parameter."
            var guidance = Advice.TryGetValue(name, out var advice) ? "; " + advice + "." : ".";
            throw new InvalidOperationException(
                $"{component} renders '{collision}' itself and will not take it as a pass-through attribute{guidance}");
        }

        // The same instance is returned, not a copy.
        return attributes;
    }
}
