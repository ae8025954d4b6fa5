/*
 * Defines a fixed catalogue of colour tokens as static lists: three primitive palettes (brand,
 * neutrals, supporting hues), four semantic groups (background, text, border, action) and a data
 * series. It then concatenates them into the Semantic, Primitives and All lists. Every hex value
 * is a string literal, so a semantic token repeats a primitive's hex rather than referring to it.
 * The combined lists are built from earlier fields during static initialisation, so they depend on
 * field order.
 */
namespace Brateria.Components.Components.Colours;

/// <summary>
/// Records compare by value, so two tokens are equal only if Name, CssVariable, Hex and Usage all
/// match; Usage stays null when a constructor call passes only three arguments.
/// </summary>
public sealed record ColourToken(string Name, string CssVariable, string Hex, string? Usage = null);

/// <summary>
/// Colour token registry: each token pairs a display name with its CSS
/// custom property, its hex value and, where given, its intended usage.
/// </summary>
public static class ColourTokens
{
    /// <summary>
    /// Several later entries reuse these hex strings as separate literals. For example, Blue
    /// #1032cf reappears as Blue 600, text Link, border Focus, action Primary and Data 1, and each
    /// copy must be changed by hand.
    /// </summary>
    public static readonly IReadOnlyList<ColourToken> Brand =
    [
        new("Navy dark", "--ox-color-brand-navy-dark", "#071731",
            "Brand surfaces, tooltips, inverse panels"),
        new("Navy", "--ox-color-brand-navy", "#091f44",
            "Primary text, secondary action colour"),
        new("Blue", "--ox-color-brand-blue", "#1032cf",
            "Primary actions and links"),
        new("Cyan", "--ox-color-brand-cyan", "#c7fcfa",
            "Selection highlight, decorative accent"),
        new("Orange", "--ox-color-brand-orange", "#f3731e",
            "Warning only — never an action colour")
    ];

    /// <summary>
    /// Twelve neutral steps, lightest first; Neutral 900 carries the same hex as brand Navy, and no
    /// entry sets a Usage.
    /// </summary>
    public static readonly IReadOnlyList<ColourToken> Neutrals =
    [
        new("Neutral 0", "--ox-color-neutral-0", "#ffffff"),
        new("Neutral 25", "--ox-color-neutral-25", "#fafafa"),
        new("Neutral 50", "--ox-color-neutral-50", "#f7f8fa"),
        new("Neutral 100", "--ox-color-neutral-100", "#eef1f5"),
        new("Neutral 200", "--ox-color-neutral-200", "#dce2ec"),
        new("Neutral 300", "--ox-color-neutral-300", "#c6cfdd"),
        new("Neutral 400", "--ox-color-neutral-400", "#9aa6b8"),
        new("Neutral 500", "--ox-color-neutral-500", "#7a849b"),
        new("Neutral 600", "--ox-color-neutral-600", "#58657b"),
        new("Neutral 700", "--ox-color-neutral-700", "#39445a"),
        new("Neutral 800", "--ox-color-neutral-800", "#202d45"),
        new("Neutral 900", "--ox-color-neutral-900", "#091f44")
    ];

    /// <summary>
    /// Eleven shades; Blue 700 and Blue 800 hold the same hex strings as the action hover and
    /// active tokens.
    /// </summary>
    public static readonly IReadOnlyList<ColourToken> Supporting =
    [
        new("Blue 50", "--ox-color-blue-50", "#edf3ff",
            "Quiet action hover, highlighted option"),
        new("Blue 100", "--ox-color-blue-100", "#e3efff", "Info surface"),
        new("Blue 600", "--ox-color-blue-600", "#1032cf"),
        new("Blue 700", "--ox-color-blue-700", "#0b28b0",
            "Primary action hover"),
        new("Blue 800", "--ox-color-blue-800", "#071e8b",
            "Primary action active"),
        new("Green 50", "--ox-color-green-50", "#eaf8f1", "Success surface"),
        new("Green 700", "--ox-color-green-700", "#08704b",
            "Success text and icons"),
        new("Amber 50", "--ox-color-amber-50", "#fff4e8", "Warning surface"),
        new("Amber 700", "--ox-color-amber-700", "#9a4e08", "Warning text"),
        new("Red 50", "--ox-color-red-50", "#fff0ee", "Danger surface"),
        new("Red 700", "--ox-color-red-700", "#b42318",
            "Danger text, error borders")
    ];

    /// <summary>
    /// Canvas, Surface, Subtle and Muted copy Neutral 25, 0, 50 and 100, Brand copies Navy dark,
    /// and the alert backgrounds copy Blue 100, Green 50, Amber 50 and Red 50.
    /// </summary>
    public static readonly IReadOnlyList<ColourToken> Background =
    [
        new("Canvas", "--ox-color-bg-canvas", "#fafafa", "App/page background"),
        new("Surface", "--ox-color-bg-surface", "#ffffff",
            "Cards, panels, dialogs, controls"),
        new("Subtle", "--ox-color-bg-subtle", "#f7f8fa",
            "Table headers, hover fills"),
        new("Muted", "--ox-color-bg-muted", "#eef1f5",
            "Disabled controls, neutral badges"),
        new("Brand", "--ox-color-bg-brand", "#071731",
            "Inverse/brand panels"),
        new("Info", "--ox-color-bg-info", "#e3efff",
            "Info alert background"),
        new("Success", "--ox-color-bg-success", "#eaf8f1",
            "Success alert background"),
        new("Warning", "--ox-color-bg-warning", "#fff4e8",
            "Warning alert background"),
        new("Danger", "--ox-color-bg-danger", "#fff0ee",
            "Danger alert background")
    ];

    /// <summary>
    /// Names such as Primary, Muted, Success, Warning and Danger also occur in other groups, so a
    /// Name alone does not identify a token in All; each CssVariable listed here is distinct.
    /// </summary>
    public static readonly IReadOnlyList<ColourToken> Text =
    [
        new("Primary", "--ox-color-text-primary", "#091f44",
            "Headings, control labels"),
        new("Secondary", "--ox-color-text-secondary", "#39445a",
            "Body copy — the default"),
        new("Muted", "--ox-color-text-muted", "#58657b",
            "Help text, captions, metadata"),
        new("Inverse", "--ox-color-text-inverse", "#ffffff",
            "Text on brand/primary fills"),
        new("Link", "--ox-color-text-link", "#1032cf", "Links and quiet actions"),
        new("Success", "--ox-color-text-success", "#08704b"),
        new("Warning", "--ox-color-text-warning", "#9a4e08"),
        new("Danger", "--ox-color-text-danger", "#b42318")
    ];

    public static readonly IReadOnlyList<ColourToken> Border =
    [
        new("Default", "--ox-color-border-default", "#dce2ec",
            "Dividers, card and panel edges"),
        new("Strong", "--ox-color-border-strong", "#9aa6b8",
            "Form control and secondary button edges"),
        new("Focus", "--ox-color-border-focus", "#1032cf",
            "Control border while focused"),
        new("Focus ring", "--ox-color-focus-ring", "#8ba4ff",
            "The 3px focus-visible outline")
    ];

    public static readonly IReadOnlyList<ColourToken> Action =
    [
        new("Primary", "--ox-color-action-primary", "#1032cf",
            "Primary button fill"),
        new("Primary hover", "--ox-color-action-primary-hover", "#0b28b0"),
        new("Primary active", "--ox-color-action-primary-active", "#071e8b"),
        new("Secondary", "--ox-color-action-secondary", "#091f44",
            "Secondary button text and hover edge")
    ];

    /// <summary>
    /// Five series colours in a fixed order; Data 1 repeats the primary blue.
    /// </summary>
    public static readonly IReadOnlyList<ColourToken> Data =
    [
        new("Data 1", "--ox-color-data-1", "#1032cf"),
        new("Data 2", "--ox-color-data-2", "#087784"),
        new("Data 3", "--ox-color-data-3", "#6c4bc6"),
        new("Data 4", "--ox-color-data-4", "#357a38"),
        new("Data 5", "--ox-color-data-5", "#69758b")
    ];

    /// <summary>The Background, Text, Border and Action tokens combined.</summary>
    public static readonly IReadOnlyList<ColourToken> Semantic =
        [.. Background, .. Text, .. Border, .. Action];

    /// <summary>
    /// Brand, Neutrals and Supporting in that order, 5 + 12 + 11 = 28 tokens.
    /// </summary>
    public static readonly IReadOnlyList<ColourToken> Primitives =
        [.. Brand, .. Neutrals, .. Supporting];

    /// <summary>
    /// The order is Primitives, Semantic, Data, so All holds 28 + 25 + 5 = 58 tokens: All[28] is
    /// Canvas and All[53] is Data 1. Moving this field above Primitives or Semantic would spread a
    /// still-null list and throw during type initialisation.
    /// </summary>
    public static readonly IReadOnlyList<ColourToken> All =
        [.. Primitives, .. Semantic, .. Data];
}
