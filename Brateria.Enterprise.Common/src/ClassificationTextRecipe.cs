/*
 * Turns extracted document text into the cleaned string used for classification, following one of
 * three named recipes, and scores how much real content a page holds. Legacy passes the text
 * through. LightV1 and HeadersV1 normalise Unicode and line breaks, rejoin soft-hyphenated words,
 * split on [PAGEn] markers and squeeze each page onto one line. HeadersV1 also drops lines
 * repeated at page edges and bare page-number lines.
 */
using System.Text;
using System.Text.RegularExpressions;
namespace Brateria.Enterprise.Common;

/// <summary>
/// Bounded structural cleanup shared by training and QIWA inference.
/// Only reported page boundaries define content/noise context; the original
/// file content is never interpreted as a document-type-specific instruction.
/// </summary>
public static class ClassificationTextRecipe
{
    public static string Prepare(string text, string cleanup)
    {
        if (cleanup == "Legacy") return text ?? "";
        if (cleanup != "LightV1" && cleanup != "HeadersV1") throw new ArgumentException("Unknown classification text recipe", nameof(cleanup));
        text = (text ?? "").Normalize(NormalizationForm.FormC).Replace("\r\n", "\n").Replace('\r', '\n');
        // A soft hyphen followed by a line break is removed together with the break, rejoining the
        // split word; any leftover soft hyphens are deleted.
        text = Regex.Replace(text, "\u00AD[ \\t]*\\n[ \\t]*", "").Replace("\u00AD", "");
        var markers = Regex.Matches(text, @"\[PAGE\d+\]", RegexOptions.IgnoreCase).Select(m => m.Value).ToArray();
        var rawPages = Regex.Split(text, @"\[PAGE\d+\]", RegexOptions.IgnoreCase);
        var marked = markers.Length > 0;
        // With markers present, the text before the first marker is dropped, so pages line up
        // one-to-one with markers. Empty lines disappear here.
        var pages = (marked ? rawPages.Skip(1) : rawPages).Select(page => page.Split('\n').Select(line => Regex.Replace(line, @"\s+", " ").Trim()).Where(line => line.Length > 0).ToList()).ToList();
        var repeated = new HashSet<string>(StringComparer.Ordinal);
        // Candidates are each page's first two and last two lines, up to 120 characters long. A
        // candidate counts as repeated when it appears on at least max(3, ceil(0.6 × pages))
        // pages: 10 pages need 6, while 3 pages need all 3.
        if (cleanup == "HeadersV1" && pages.Count >= 3)
            repeated = pages.SelectMany(page => page.Take(2).Concat(page.TakeLast(2)).Distinct()).Where(line => line.Length <= 120).GroupBy(line => line, StringComparer.Ordinal)
                .Where(group => group.Count() >= Math.Max(3, (int)Math.Ceiling(pages.Count * .6))).Select(group => group.Key).ToHashSet(StringComparer.Ordinal);
        // Under HeadersV1 a line survives if it sits in the page's middle or is not a repeated
        // edge line, and it does not look like a page number such as "12", "3 / 10" or "pagina 3
        // van 10". Each page is output on its own line, prefixed with its original marker.
        return string.Join("\n", pages.Select((page, index) => (marked ? markers[index] + " " : "") + string.Join(" ", page.Where((line, lineIndex) =>
            cleanup != "HeadersV1" || ((lineIndex >= 2 && lineIndex < page.Count - 2 || !repeated.Contains(line))
                && !Regex.IsMatch(line, @"^(?:pagina\s+)?\d{1,4}(?:\s+(?:van|/)\s+\d{1,4})?$", RegexOptions.IgnoreCase)))))).Trim();
    }
    /// <summary>
    /// Counts letters, capped at 2000, and subtracts 2000 when the page contains one of the listed
    /// table-of-contents words, so scores range from -2000 to 2000.
    /// </summary>
    public static int ContentScore(string page) => Math.Min(2000, page.Count(char.IsLetter)) - (Regex.IsMatch(page, @"\b(inhoudsopgave|inhoudsinhoud|table of contents)\b", RegexOptions.IgnoreCase) ? 2000 : 0);
}
