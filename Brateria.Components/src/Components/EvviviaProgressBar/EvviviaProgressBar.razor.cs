using System.Globalization;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaProgressBar;

/// <summary>
/// Shows how far an operation has progressed, or that it is running with an unknown length.
/// </summary>
/// <remarks>
/// <para>
/// A determinate bar has an <strong><see cref="Value" /> and a <see cref="Max"/></strong>;
/// the fill width is their ratio, clamped to the ends of the track.
/// </para>
/// <para>
/// An <strong><see cref="Indeterminate" /></strong> bar has no value. It animates continuously and
/// omits <c>aria-valuenow</c>, which is what marks busyness to assistive technology.
/// </para>
/// <para>
/// <see cref="Value"/> may exceed <see cref="Max"/> or drop below zero; both are clamped for
/// display so the bar never throws, and never overdraws its track.
/// </para>
/// </remarks>
public class EvviviaProgressBar : ComponentBase
{
    /// <summary>
    /// Every number written into markup goes through this culture, so a comma-decimal culture never
    /// produces "width: 62,5%" or aria-valuenow="62,5", which would be an invalid style and value.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>
    /// The current amount of work done. Ignored when <see cref="Indeterminate"/> is set.
    /// </summary>
    [Parameter]
    public double Value { get; set; }

    /// <summary>
    /// The <see cref="Value"/> that counts as complete. Defaults to <c>100</c>; set it when
    /// <see cref="Value"/> is a count (records processed) rather than a percentage.
    /// </summary>
    /// <remarks>
    /// Must be positive. Ignored when <see cref="Indeterminate"/> is set.
    /// </remarks>
    [Parameter]
    public double Max { get; set; } = 100;

    /// <summary>
    /// Whether the work has no knowable length. The bar then animates continuously and the
    /// percentage readout is hidden, since a percentage of nothing is meaningless. ARIA's rule for
    /// indeterminate ranges is absence of <c>aria-valuenow</c> — not zero.
    /// </summary>
    [Parameter]
    public bool Indeterminate { get; set; }

    /// <summary>Shows the percentage alongside the <see cref="Label"/>. Defaults to <see langword="true"/>.</summary>
    /// <remarks>
    /// Ignored when <see cref="Indeterminate"/> is set, and whenever there is no visible
    /// <see cref="Label"/> to put it beside.
    /// </remarks>
    [Parameter]
    public bool ShowValue { get; set; } = true;

    /// <summary>
    /// What the bar is measuring, rendered above the track. The accessible name when
    /// <see cref="AriaLabel"/> is not given.
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// The <see cref="Label"/> when the wording must differ — e.g.
    /// <c>"Import progress — 412 of 5,006 records"</c>. Falls back to <see cref="Label"/>.
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>The track's height. Defaults to <see cref="Size.Medium"/>.</summary>
    [Parameter]
    public Size Size { get; set; } = Size.Medium;

    /// <summary>Extra CSS classes appended to the root element.</summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary><see cref="Value"/> brought into the track's range.</summary>
    private double Clamped => Math.Clamp(Value, 0, Max <= 0 ? 0 : Max);

    /// <summary>The fill width as a percentage, from 0 to 100.</summary>
    private double Percent => Max <= 0 ? 0 : Clamped / Max * 100;

    /// <summary>The percentage readout, e.g. <c>"64%"</c>.</summary>
    private string ValueText => string.Create(Culture, $"{Math.Round(Percent)}%");

    /// <summary><see cref="AriaLabel"/> when given, <see cref="Label"/> otherwise.</summary>
    private string? AccessibleName => string.IsNullOrWhiteSpace(AriaLabel) ? Label : AriaLabel;

    /// <summary>
    /// Whether a visible header row exists. The accessible name is set on the progressbar
    /// either way, so the bar is never announced nameless.
    /// </summary>
    private bool HasHeader => !string.IsNullOrWhiteSpace(Label);

    /// <summary>
    /// The fill's inline width. Null when <see cref="Indeterminate"/>, which lets the stylesheet
    /// drive it instead.
    /// </summary>
    private string? FillStyle =>
        Indeterminate
            ? null
            : string.Create(Culture, $"width: {Percent}%;");

    /// <summary>
    /// Null and blank entries are dropped before joining, so a missing modifier or Class leaves no
    /// stray spaces. Only Size.Small adds a size modifier.
    /// </summary>
    private string CssClass => string.Join(
        " ",
        new[]
        {
            "evvivia-progress",
            Size == Size.Small ? "evvivia-progress--sm" : null,
            Indeterminate ? "evvivia-progress--indeterminate" : null,
            Class,
        }.Where(c => !string.IsNullOrWhiteSpace(c)));

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CssClass);

        // The header subtree is conditional, but its sequence numbers (2 to 9) stay fixed literals
        // so the renderer can diff it against the track, which is always rendered.
        if (HasHeader)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "evvivia-progress__header");

            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "evvivia-progress__label");
            builder.AddContent(6, Label);
            builder.CloseElement();

            // The readout needs a visible label to sit beside, and an indeterminate bar has no
            // percentage to show.
            if (ShowValue && !Indeterminate)
            {
                builder.OpenElement(7, "strong");
                builder.AddAttribute(8, "class", "evvivia-progress__value");
                builder.AddContent(9, ValueText);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "evvivia-progress__track");
        builder.AddAttribute(12, "role", "progressbar");
        // A null value omits the attribute. AccessibleName is used with or without a header:
        // no Label and AriaLabel "Upload" gives aria-label="Upload".
        builder.AddAttribute(13, "aria-label", AccessibleName);
        builder.AddAttribute(14, "aria-valuemin", "0");
        builder.AddAttribute(15, "aria-valuemax", Max.ToString(Culture));
        // Clamped is reported, not Value, so Value 150 with Max 100 reads 100. Clamped's guard
        // keeps Math.Clamp's bounds ordered when Max is zero or negative, because Math.Clamp
        // throws when its minimum exceeds its maximum. The value then reads 0. The attribute is
        // omitted when indeterminate.
        builder.AddAttribute(16, "aria-valuenow", Indeterminate ? null : Clamped.ToString(Culture));
        // Math.Round rounds halves to even, so 62.5% reads "62%". Value 412 of Max 5006 fills
        // 8.2301…% of the width and reads "8%".
        builder.AddAttribute(17, "aria-valuetext", Indeterminate ? null : ValueText);

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "evvivia-progress__fill");
        // Null omits the style attribute, which leaves the width to the stylesheet.
        builder.AddAttribute(20, "style", FillStyle);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
