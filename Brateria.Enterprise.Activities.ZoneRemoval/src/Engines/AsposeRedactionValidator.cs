/*
 * Checks a redacted PDF for leftover text by extracting the words on each page named by the
 * matches and grouping them into lines with normalized and page bounds. RedactionTextMatcher then
 * looks for a residual candidate per match, and all hits are reported together in one exception.
 */
using Aspose.Pdf.Text;
using Brateria.Enterprise.Activities.ZoneRemoval.Common;

namespace Brateria.Enterprise.Activities.ZoneRemoval.Engines;

internal sealed class AsposeRedactionValidator
{
    private readonly RedactionTextMatcher _textMatcher = new();

    internal void ValidateNoResidualRedactedText(string fileName, IEnumerable<RedactionTextMatch> matches)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(matches);

        using var document = new Aspose.Pdf.Document(fileName);
        var pageLines = new Dictionary<int, IReadOnlyList<RedactionTextLine>>();
        var residualValues = new List<string>();

        // Matches are grouped by zero-based page index, and groups pointing outside the document
        // are skipped without error.
        foreach (var group in matches.GroupBy(match => match.PageIndex))
        {
            if (group.Key < 0 || group.Key >= document.Pages.Count)
                continue;

            if (!pageLines.TryGetValue(group.Key, out var lines))
            {
                // Aspose page collections are one-based, so index 0 maps to Pages[1].
                lines = ExtractPageLines(document.Pages[group.Key + 1]);
                pageLines[group.Key] = lines;
            }

            foreach (var match in group)
            {
                if (_textMatcher.TryFindResidualCandidate(match, lines, out var candidate, out var requestedValue))
                {
                    residualValues.Add($"page {group.Key + 1}: local residual '{TrimForMessage(candidate.Text)}' matched against '{TrimForMessage(requestedValue)}'");
                }
            }
        }

        // Throwing only after every page is scanned lets the message list all residuals at once.
        if (residualValues.Count > 0)
        {
            throw new InvalidOperationException(
                $"Redaction validation failed. Residual redacted text was still found in the PDF text layer on the same page: {string.Join(", ", residualValues)}.");
        }
    }

    private static IReadOnlyList<RedactionTextLine> ExtractPageLines(Aspose.Pdf.Page page)
    {
        // With regular-expression search enabled, each run of non-whitespace characters becomes
        // its own fragment, so lines are built from words.
        var absorber = new TextFragmentAbsorber("[\\S]+", new TextSearchOptions(true));
        page.Accept(absorber);

        var pageWidth = page.MediaBox.Width;
        var pageHeight = page.MediaBox.Height;
        // Swapping for 90 or 270 degree rotation makes normalization use the displayed width and
        // height.
        if (page.Rotate == Aspose.Pdf.Rotation.on90 || page.Rotate == Aspose.Pdf.Rotation.on270)
        {
            (pageWidth, pageHeight) = (pageHeight, pageWidth);
        }

        var lines = new List<RedactionTextLine>();
        int? currentBaseline = null;
        int? currentRight = null;
        foreach (var fragment in absorber.TextFragments)
        {
            if (string.IsNullOrWhiteSpace(fragment.Text))
                continue;

            var baseline = (int)fragment.Position.YIndent;
            var right = (int)fragment.Rectangle.URX;

            // A new line starts when the truncated baseline changes or when the horizontal gap
            // exceeds the larger of the fragment height and 10. For example, with a previous right
            // edge of 200, LLX 215 and height 12, 200 < 203, so a new line starts.
            if (currentBaseline != baseline ||
                (currentRight != null &&
                    currentRight.Value < fragment.Rectangle.LLX - Math.Max(fragment.Rectangle.URY - fragment.Rectangle.LLY, 10.0)))
            {
                lines.Add(new RedactionTextLine());
            }

            if (lines.Count == 0)
            {
                lines.Add(new RedactionTextLine());
            }

            // Normalized bounds use a top-left origin. With page height 800, YIndent 700 and
            // height 12, the top is (800 - 700 - 12) / 800 = 0.11.
            lines[^1].Fragments.Add(new RedactionTextFragment
            {
                Text = fragment.Text,
                NormalizedBounds = NormalizedRect.FromLtrb(
                    fragment.Position.XIndent / pageWidth,
                    (pageHeight - fragment.Position.YIndent - (fragment.Rectangle.URY - fragment.Rectangle.LLY)) / pageHeight,
                    fragment.Rectangle.URX / pageWidth,
                    (pageHeight - fragment.Rectangle.LLY) / pageHeight),
                PageBounds = PageRect.FromLbrt(
                    fragment.Rectangle.LLX,
                    fragment.Rectangle.LLY,
                    fragment.Rectangle.URX,
                    fragment.Rectangle.URY)
            });

            currentBaseline = baseline;
            currentRight = right;
        }

        return lines;
    }

    private static string TrimForMessage(string value)
    {
        // A 100-character value becomes its first 77 characters plus an ellipsis, 80 in total.
        return value.Length <= 80 ? value : value[..77] + "...";
    }
}
