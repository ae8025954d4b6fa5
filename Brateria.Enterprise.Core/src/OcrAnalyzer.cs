/*
 * Reports whether a pattern occurs, ignoring case, anywhere in the text of an OCR output file.
 */
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.Core;

public class OcrAnalyzer
{
    public bool RegexExists(string fileName, string pattern, bool isRegex, string ocrFile)
    {
        if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(pattern))
            return false;

        // When isRegex is false the pattern is escaped, so "a.b" matches only that literal text.
        var regex = new Regex(isRegex ? pattern : Regex.Escape(pattern), RegexOptions.IgnoreCase);

        var match = regex.Match(File.ReadAllText(ocrFile));

        return match.Success;
    }
}
