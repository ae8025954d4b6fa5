/*
 * Defines the geometry and result types used to match requested redaction text against text found
 * on a page. NormalizedRect stores bounds clamped to 0..1, with Top as the smaller y, and offers
 * union, expansion, overlap and area helpers. PageRect stores page coordinates with Bottom below
 * Top and applies no clamping. Fragments group into lines and candidates add a score. A
 * RedactionTextMatch records, for each zone, the requested and matched text, the bounds, the
 * search region and a status, and a RedactionRunResult gathers these matches.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Activities.ZoneRemoval.Common;

internal sealed class NormalizedRect
{
    public double Left { get; init; }

    public double Top { get; init; }

    public double Right { get; init; }

    public double Bottom { get; init; }

    /// <summary>
    /// Floored at zero because FromLtrb can leave Left above Right when both x inputs lie beyond 1.
    /// </summary>
    public double Width => System.Math.Max(0, Right - Left);

    public double Height => System.Math.Max(0, Bottom - Top);

    public double CenterX => Left + (Width / 2);

    public double CenterY => Top + (Height / 2);

    /// <summary>
    /// Orders the corners and clamps them to the unit square; for example (0.8, -0.1, 0.2, 0.5)
    /// gives Left 0.2, Top 0, Right 0.8, Bottom 0.5. If both x values exceed 1, for example 1.2,
    /// Left stays 1.2 while Right becomes 1, and Width then reports 0.
    /// </summary>
    public static NormalizedRect FromLtrb(double left, double top, double right, double bottom)
    {
        return new NormalizedRect
        {
            Left = System.Math.Max(0, System.Math.Min(left, right)),
            Top = System.Math.Max(0, System.Math.Min(top, bottom)),
            Right = System.Math.Min(1, System.Math.Max(left, right)),
            Bottom = System.Math.Min(1, System.Math.Max(top, bottom))
        };
    }

    /// <summary>
    /// A null argument counts as empty, so the other rect is returned unchanged, and two nulls
    /// return null.
    /// </summary>
    public static NormalizedRect Union(NormalizedRect first, NormalizedRect second)
    {
        if (first is null)
        {
            return second;
        }

        if (second is null)
        {
            return first;
        }

        return FromLtrb(
            System.Math.Min(first.Left, second.Left),
            System.Math.Min(first.Top, second.Top),
            System.Math.Max(first.Right, second.Right),
            System.Math.Max(first.Bottom, second.Bottom));
    }

    /// <summary>
    /// Each side moves outward by the given margin and is then re-clamped, so the result never
    /// extends past 0..1; for example, 0.95 plus 0.1 stops at 1.
    /// </summary>
    public NormalizedRect Expand(double horizontal, double vertical)
    {
        return FromLtrb(Left - horizontal, Top - vertical, Right + horizontal, Bottom + vertical);
    }

    /// <summary>
    /// Touching edges do not count as overlap because the tests use &lt;=; for example, Right 0.5
    /// against other.Left 0.5 gives false.
    /// </summary>
    public bool Intersects(NormalizedRect other)
    {
        return !(Right <= other.Left) && !(other.Right <= Left) && !(Bottom <= other.Top) && !(other.Bottom <= Top);
    }

    /// <summary>
    /// Returns the overlap area; for example, [0,0,0.5,0.5] and [0.25,0.25,1,1] overlap by 0.25 in
    /// each direction, which gives 0.0625.
    /// </summary>
    public double IntersectionArea(NormalizedRect other)
    {
        if (!Intersects(other))
        {
            return 0;
        }

        double x1 = System.Math.Max(Left, other.Left);
        double y1 = System.Math.Max(Top, other.Top);
        double x2 = System.Math.Min(Right, other.Right);
        double y2 = System.Math.Min(Bottom, other.Bottom);
        return System.Math.Max(0, x2 - x1) * System.Math.Max(0, y2 - y1);
    }

    public double Area()
    {
        return Width * Height;
    }
}

internal sealed class PageRect
{
    public double Left { get; init; }

    public double Bottom { get; init; }

    public double Right { get; init; }

    public double Top { get; init; }

    /// <summary>
    /// Only puts the sides in order; unlike FromLtrb, it does not clamp, since page coordinates are
    /// not limited to 0..1.
    /// </summary>
    public static PageRect FromLbrt(double left, double bottom, double right, double top)
    {
        return new PageRect
        {
            Left = System.Math.Min(left, right),
            Bottom = System.Math.Min(bottom, top),
            Right = System.Math.Max(left, right),
            Top = System.Math.Max(bottom, top)
        };
    }

    /// <summary>
    /// Follows the same null rule as NormalizedRect.Union.
    /// </summary>
    public static PageRect Union(PageRect first, PageRect second)
    {
        if (first is null)
        {
            return second;
        }

        if (second is null)
        {
            return first;
        }

        return FromLbrt(
            System.Math.Min(first.Left, second.Left),
            System.Math.Min(first.Bottom, second.Bottom),
            System.Math.Max(first.Right, second.Right),
            System.Math.Max(first.Top, second.Top));
    }
}

/// <summary>
/// Text and NormalizedBounds must be set, while PageBounds is optional and may stay null.
/// </summary>
internal sealed class RedactionTextFragment
{
    public required string Text { get; init; }

    public required NormalizedRect NormalizedBounds { get; init; }

    public PageRect PageBounds { get; init; }
}

internal sealed class RedactionTextLine
{
    public List<RedactionTextFragment> Fragments { get; } = new();
}

internal sealed class RedactionTextCandidate
{
    public required string Text { get; init; }

    public required NormalizedRect NormalizedBounds { get; init; }

    public PageRect PageBounds { get; init; }

    public double Score { get; init; }
}

internal sealed class RedactionTextMatch
{
    public int PageIndex { get; init; }

    public required RemovalZone RemovalZone { get; init; }

    public required string RequestedText { get; init; }

    public string MatchedText { get; init; } = string.Empty;

    public required RedactionMatchStatus Status { get; init; }

    public required NormalizedRect ZoneBounds { get; init; }

    public required NormalizedRect SearchRegion { get; init; }

    public NormalizedRect MatchedBounds { get; init; }

    public PageRect RedactionPageBounds { get; init; }

    public double Score { get; init; }

    /// <summary>
    /// Shows the page one-based, so PageIndex 0 reads "page 1", and leaves out any requested or
    /// matched text that is blank.
    /// </summary>
    public string DescribeForError()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append($"page {PageIndex + 1}");

        if (!string.IsNullOrWhiteSpace(RequestedText))
        {
            builder.Append($", requested '{TrimForMessage(RequestedText)}'");
        }

        if (!string.IsNullOrWhiteSpace(MatchedText))
        {
            builder.Append($", matched '{TrimForMessage(MatchedText)}'");
        }

        return builder.ToString();
    }

    private static string TrimForMessage(string value)
    {
        // Text longer than 80 characters becomes its first 77 characters plus "...", which keeps
        // the result at exactly 80.
        return value.Length <= 80 ? value : value[..77] + "...";
    }
}

internal sealed class RedactionRunResult
{
    public bool IsSpecial { get; init; }

    public required List<RedactionTextMatch> Matches { get; init; }
}

internal enum RedactionMatchStatus
{
    Matched,
    FixedZone,
    ImageOnly,
    NoReliableMatch
}
