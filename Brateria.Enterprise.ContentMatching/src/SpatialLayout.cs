/*
 * Describes recognised words as boxes in page-normalised coordinates. LayoutDocument reports
 * whether at least one word is usable: it must have non-blank text, a non-negative page index, and
 * left and top inside 0 to 1. Width, height and PageCount are not checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.ContentMatching;

/// <summary>
/// Genormaliseerde woordpositie op een pagina. Linksboven is (0,0), rechtsonder is (1,1).
/// </summary>
public sealed record LayoutWord(
    string Text,
    int PageIndex,
    double Left,
    double Top,
    double Width,
    double Height,
    double Confidence = 1.0)
{
    /// <summary>
    /// Clamping keeps overflowing boxes on the page: Left 0.9 with Width 0.4 gives 1.1, which
    /// becomes 1.
    /// </summary>
    public double CenterX => Math.Clamp(Left + Width / 2, 0, 1);
    public double CenterY => Math.Clamp(Top + Height / 2, 0, 1);
}

public sealed record LayoutDocument(int PageCount, IReadOnlyList<LayoutWord> Words)
{
    public bool HasSpatialText =>
        Words.Any(word =>
            !string.IsNullOrWhiteSpace(word.Text) &&
            word.PageIndex >= 0 &&
            word.Left is >= 0 and <= 1 &&
            word.Top is >= 0 and <= 1);
}
