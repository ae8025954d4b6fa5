/*
 * Checks FileSanitizer's HTML cleaning in its modes. Each test builds a sanitizer with a null
 * first argument, a count of 1 and a mode, passes it HTML as a string or, in one case, as a file
 * path, and asserts which text survives and which script parts are gone. The shared sample carries
 * three forms of script: an event attribute, a script element and a javascript: link.
 */
using Brateria.Enterprise.Common;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class FileSanitizerTests
{
    /// <summary>
    /// The three script forms sit in one sample so the modes can be told apart: Low is expected to
    /// drop the attribute and the element but keep the link scheme.
    /// </summary>
    private const string Html = "<html><body><p onclick=\"steal()\">Factuur 42</p><script>steal()</script>" +
                                "<a href=\"javascript:steal()\">link</a></body></html>";

    [Fact]
    public void HtmlLosesScriptsAndKeepsItsText()
    {
        var sanitizer = new FileSanitizer(null, 1, FileSanitizer.SanitationModes.Low);
        var clean = sanitizer.SanitizeHtml(Html);

        Assert.Contains("Factuur 42", clean);
        Assert.DoesNotContain("<script", clean, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("onclick", clean, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void OnlyAStricterModeAlsoDisarmsScriptLinks()
    {
        // Both modes clean the same input, and the results differ only in the link scheme; Medium
        // still keeps the anchor's text.
        var standard = new FileSanitizer(null, 1, FileSanitizer.SanitationModes.Low).SanitizeHtml(Html);
        var moderate = new FileSanitizer(null, 1, FileSanitizer.SanitationModes.Medium).SanitizeHtml(Html);

        Assert.Contains("javascript:", standard, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("javascript:", moderate, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("link", moderate);
    }

    [Fact]
    public void ASourceWithAnUpperCaseDataSchemeIsEmptied()
    {
        // The scheme is in upper case, so emptying the source shows the check on it ignores case.
        var clean = new FileSanitizer(null, 1, FileSanitizer.SanitationModes.Low)
            .SanitizeHtml("<html><body><p>Factuur 42</p><img src=\"DATA:text/plain,Factuur\"></body></html>");

        Assert.Contains("Factuur 42", clean);
        Assert.DoesNotContain("DATA:", clean, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void ALargeHtmlFileKeepsItsEnd()
    {
        var path = Path.Combine(TestPdf.NewFolder(), "mail.html");
        // 2,600,000 filler characters come before the invoice text and the script, so cleaning
        // must reach the end of a large file.
        File.WriteAllText(path, "<html><body><p>" + new string('x', 2600000) + "</p><p>Factuur 42</p><script>steal()</script></body></html>");

        // Given a path and true, SanitizeHtml returns the path of a cleaned file, which is read
        // back here.
        var clean = File.ReadAllText(new FileSanitizer(null, 1, FileSanitizer.SanitationModes.Low).SanitizeHtml(path, true));

        Assert.Contains("Factuur 42", clean);
        Assert.DoesNotContain("<script", clean, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void ModeNoneLeavesHtmlAsItIs()
    {
        var sanitizer = new FileSanitizer(null, 1, FileSanitizer.SanitationModes.None);
        // Mode None must return the input unchanged, character for character.
        Assert.Equal(Html, sanitizer.SanitizeHtml(Html));
    }
}
