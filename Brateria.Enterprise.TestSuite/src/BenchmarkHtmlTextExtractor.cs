using System.Net;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Reads the visible text of an HTML document as one OCR result with a single page; script and
/// style content and tags are left out, entities are decoded.
/// </summary>
public static class BenchmarkHtmlTextExtractor
{
    public static List<OcrResult> Extract(string path)
    {
        var html = File.ReadAllText(path);
        html = Regex.Replace(html, @"<(script|style)\b[^>]*>.*?</\1\s*>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        html = Regex.Replace(html, @"<(br|/p|/div|/li|/tr|/h[1-6])\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        html = Regex.Replace(html, @"<[^>]+>", " ");
        var lines = WebUtility.HtmlDecode(html)
            .Split('\n')
            .Select(line => Regex.Replace(line, @"\s+", " ").Trim())
            .Where(line => line.Length > 0);
        var page = new OcrPage(OcrPage.OcrPageTypes.None)
        {
            PlainText = string.Join(Environment.NewLine, lines),
            PageIndex = 0
        };
        var result = new OcrResult
        {
            ResultType = RecogResultTypes.Ocr,
            MediaFileName = path
        };
        result.Pages.Add(page);
        return [result];
    }
}
