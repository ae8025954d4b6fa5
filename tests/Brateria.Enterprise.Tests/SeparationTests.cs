/*
 * Runs the Separator on PDF and TIFF documents and checks how one input is split into child
 * documents that each hold a single medium. Batch writes a PDF with one text per page and wraps it
 * in a batch. ChildPages reads every child's page texts back with PdfPig, so each split is
 * asserted as a list of page texts per child. The cases cover a fixed step, a multi-frame TIFF, a
 * locator pattern that starts new children, and a document with two media that is refused.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns.PatternTypes;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Separation;
using Brateria.Enterprise.Activities.Separation.Settings;
using Brateria.Enterprise.Activities.Separation.Settings.SeparationType;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using ImageMagick;
using UglyToad.PdfPig;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class SeparationTests
{
    static SeparationTests()
    {
        // The format locator in the pattern test asks for OCR settings through this static event,
        // and default settings are supplied once for the class.
        FormatLocator.GetExtractionOcrSettings += _ => new OcrSettings();
    }

    private static (BaseDocumentProcess Batch, WorkflowDocument Document) Batch(params string[] pages)
    {
        var folder = TestPdf.NewFolder();
        // Each page of the written PDF carries one of the given texts, in the order given.
        var document = new WorkflowDocument("scan.pdf", TestPdf.Write(Path.Combine(folder, "scan.pdf"), pages));
        var batch = new BaseDocumentProcess { Attachments = { document } };
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;
        return (batch, document);
    }

    /// <summary>
    /// Assert.Single on each child's Media also checks that every child got exactly one file.
    /// </summary>
    private static string[][] ChildPages(WorkflowDocument document) =>
        document.Children.Select(c =>
        {
            using var pdf = PdfDocument.Open(Assert.Single(c.Media).FileName);
            return pdf.GetPages().Select(p => p.Text).ToArray();
        }).ToArray();

    [Fact]
    public void AFixedRuleEveryTwoPagesMakesADocumentOfEachPair()
    {
        var (batch, document) = Batch("one", "two", "three", "four", "five");
        var settings = new SeparationSettings();
        // With pages "1-N" and Step 2, the five pages split after every second page: "one" and
        // "two", "three" and "four", and "five" left alone.
        settings.SeparationTypeObject = new SeparationTypeFixed { SeparationPages = "1-N", Step = 2 };

        new Separator(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, settings, null);

        Assert.Equal(new[] { new[] { "one", "two" }, new[] { "three", "four" }, new[] { "five" } }, ChildPages(document));
    }

    [Fact]
    public void AFixedRuleOnAMultiPageTiffMakesADocumentOfEachPage()
    {
        var folder = TestPdf.NewFolder();
        var tif = Path.Combine(folder, "scan.tif");
        // Three solid 40 by 40 frames, red, green and blue, are written into one multi-page TIFF.
        using (var frames = new MagickImageCollection())
        {
            foreach (var colour in new[] { MagickColors.Red, MagickColors.Green, MagickColors.Blue })
            {
                frames.Add(new MagickImage(colour, 40, 40));
            }
            frames.Write(tif);
        }
        var document = new WorkflowDocument("scan.tif", tif);
        var batch = new BaseDocumentProcess { Attachments = { document } };
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;

        // Default settings give one child per frame. Each child is named after the input with
        // _sep1 to _sep3 and keeps the .tif extension.
        new Separator(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, new SeparationSettings(), null);

        Assert.Equal(new[] { "scan_sep1.tif", "scan_sep2.tif", "scan_sep3.tif" }, document.Children.Select(c => Path.GetFileName(Assert.Single(c.Media).FileName)));
        using var last = new MagickImageCollection(document.Children[2].Media[0].FileName);
        // The centre pixel of the third child is blue, which shows the frames keep their order.
        Assert.Equal(MagickColors.Blue, Assert.Single(last).GetPixels().GetPixel(20, 20)!.ToColor());
    }

    [Fact]
    public void APatternOnTheInvoiceNumberStartsADocumentAtEachPageThatCarriesOne()
    {
        var (batch, document) = Batch("Invoice 2024-0001", "terms", "Invoice 2024-0002", "terms");
        // ExistingTextOnly makes the locator read the PDF's own text. The pattern below finds four
        // digits, a dash and four digits, with spaces not ignored.
        var locator = new FormatLocator { Id = Guid.NewGuid(), Name = "Invoice number", LocatorOcrType = LocatorOcrTypes.ExistingTextOnly };
        locator.Patterns[0].SearchPattern = @"\d{4}-\d{4}";
        locator.Patterns[0].IgnoreSpaces = false;
        // The locator collection is static, so it is locked while the locator is added; the
        // separation pattern finds the locator by its id.
        lock (LocatorsCollection.FormatLocators) LocatorsCollection.FormatLocators.Add(locator);
        // Match logic with MatchObject ".*" accepts any value the locator finds, so every page on
        // which a number is found starts a new child.
        var match = new ExtractionPattern { MatchLogic = MatchLogic.Match, PatternType = ExtractionPatternTypes.Locator, MatchObject = ".*" };
        ((PatternTypeLocator)match.PatternTypeObject).LocatorId = locator.Id;
        // The Complex type's type object is a SeparationTypePattern, which is then given this
        // match.
        var settings = new SeparationSettings { SeparationType = SeparationTypes.Complex };
        ((SeparationTypePattern)settings.SeparationTypeObject).Pattern = match;

        new Separator(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, settings, null);

        // A page without a number stays with the page before it, so the four pages form two
        // children of two pages each.
        Assert.Equal(new[] { new[] { "Invoice 2024-0001", "terms" }, new[] { "Invoice 2024-0002", "terms" } }, ChildPages(document));
    }

    [Fact]
    public void PageSeparationRefusesADocumentWithSeveralMedia()
    {
        var (batch, document) = Batch("one");
        // A second single-page PDF in the same folder becomes a second medium of the document.
        document.Media.Add(new Medium(TestPdf.Write(Path.Combine(Path.GetDirectoryName(document.Media[0].FileName)!, "two.pdf"), "two")));

        // With two media the separator throws a plain Exception whose message asks for the media
        // to be merged first.
        var error = Assert.Throws<Exception>(() => new Separator(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, new SeparationSettings(), null));
        Assert.Contains("Please merge media first", error.Message);
    }
}
