/*
 * Lists the typography roles that a specimen page displays. Each token names its TextStyle and the
 * CSS class expected for that style, and carries its size, weight and line height as display text.
 * Roles holds the five main styles and Supporting holds the caption and label styles.
 */
namespace Brateria.Components.Components.Typography;

/// <summary>
/// Size, weight and line height are display strings only; the specimen shows them but applies none.
/// CssClass should match the class EvviviaText maps Style to.
/// </summary>
public sealed record TypographyToken(
    string Name,
    TextStyle Style,
    string CssClass,
    string FontSize,
    string FontWeight,
    string LineHeight,
    string? Usage = null);

public static class TypographyTokens
{
    public static readonly IReadOnlyList<TypographyToken> Roles =
    [
        new("Page title", TextStyle.PageTitle, "evvivia-page-title", "40px", "700", "1.15", "One per page. Sets the task, not the brand."),
        new("Section title", TextStyle.SectionTitle, "evvivia-section-title", "32px", "700", "1.2", "Groups content within a page."),
        new("Component title", TextStyle.ComponentTitle, "evvivia-component-title", "20px", "650", "1.4", "Card, panel and dialog headings."),
        new("Body", TextStyle.Body, "evvivia-body", "16px", "400", "1.6", "Default copy."),
        new("Small", TextStyle.Small, "evvivia-small", "14px", "400", "1.55", "Secondary copy, control labels, help text.")
    ];

    public static readonly IReadOnlyList<TypographyToken> Supporting =
    [
        new("Caption", TextStyle.Caption, "evvivia-caption", "12px", "400", "1.5", "Metadata, timestamps, table meta rows."),
        new("Label", TextStyle.Label, "evvivia-label", "14px", "650", "1.4", "Form control labels.")
    ];

    /// <summary>
    /// Static field initializers run in textual order, so Roles and Supporting must stay declared
    /// above this line for All to see them filled. All lists Roles first, then Supporting.
    /// </summary>
    public static readonly IReadOnlyList<TypographyToken> All = [.. Roles, .. Supporting];
}
