/*
 * Runs the ZoneRemover in legacy full-redaction mode on small generated PDFs whose zones come from
 * the OCR line of an extraction result. The tests read the output back and check that the text
 * under the zone is gone and that the zone is painted in the fill colour. They also check that
 * each OCR page loses the words under its own zone and that a non-PDF medium is refused with an
 * exception. Batch builds the one-document batch that every test starts from.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.ZoneRemoval;
using Brateria.Enterprise.Activities.ZoneRemoval.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using UglyToad.PdfPig;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class ZoneRemovalTests
{
    /// <summary>A batch of one document whose extraction result has a zone (relative page coordinates) on the first page.</summary>
    private static (BaseDocumentProcess Batch, WorkflowDocument Document) Batch(string file, double left, double top, double width, double height)
    {
        var document = new WorkflowDocument(Path.GetFileName(file), file);
        var line = new OcrLine { Words = { new OcrWord { PageIndex = 0, Left = left, Top = top, Width = width, Height = height, Text = "zone" } } };
        document.ExtractionResults.Results.Add(new ExtractionResult
        {
            ExtractionField = new ExtractionField { Name = "Name" },
            Alternatives = new List<IAlternative> { new Alternative { Value = "zone", Line = line } },
        });
        var batch = new BaseDocumentProcess { Attachments = { document }, StoredSelectedWorkflow = new Workflow() };
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;
        return (batch, document);
    }

    [Fact]
    public void ALegacyFullRedactionTakesTheTextUnderTheZoneOutOfThePdf()
    {
        var pdf = TestPdf.Write(Path.Combine(TestPdf.NewFolder(), "letter.pdf"), "SECRET", "public");
        // The line sits at 72 pt from the left, its baseline 92 pt below the top of a 612 x 792 page.
        var (batch, document) = Batch(pdf, 0.1, 0.08, 0.5, 0.06);
        // In points the zone spans x 61.2 to 367.2 and y about 63.4 to 110.9 from the top, which
        // covers the 20 pt SECRET line ending at its baseline 92 pt down.
        var settings = new ZoneRemovalSettings { ZoneRemovalMode = ZoneRemovalModes.FullRedactionLegacy, MaxDegreeOfParallelism = 1 };

        new ZoneRemover(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, settings, null);

        var medium = Assert.Single(document.Media);
        // The redacted copy is written beside the input with _rz before the extension and replaces
        // it as the document's only medium.
        Assert.Equal(Path.Combine(Path.GetDirectoryName(pdf)!, "letter_rz.pdf"), medium.FileName);
        using var result = PdfDocument.Open(medium.FileName);
        // The PDF reader numbers pages from 1, so page 1 is the one with the zone.
        Assert.DoesNotContain("SECRET", result.GetPage(1).Text);
        Assert.Contains("public", result.GetPage(2).Text);
        // The zone is painted black (the default fill); the rest of the page stays white.
#pragma warning disable CA1416
        using var page = PDFtoImage.Conversion.ToImage(File.ReadAllBytes(medium.FileName), page: 0, options: new PDFtoImage.RenderOptions(Dpi: 72));
#pragma warning restore CA1416
        // Rendered at 72 dpi, one pixel is one point, so pixel (100, 87) lies inside the zone and
        // (300, 400) lies well below it.
        Assert.True(page.GetPixel(100, 87).Red < 64);
        Assert.True(page.GetPixel(300, 400).Red > 192);
    }

    /// <summary>
    /// Each fill is checked by whether the red channel of the same pixel falls inside its own band.
    /// </summary>
    [Theory]
    [InlineData(ZoneRemovalColors.Grey, 176, 206)]
    [InlineData(ZoneRemovalColors.DarkGrey, 150, 180)]
    public void ALegacyFullRedactionWithAGreyFillPaintsTheZoneInThatGrey(ZoneRemovalColors fill, int lowestRed, int highestRed)
    {
        var pdf = TestPdf.Write(Path.Combine(TestPdf.NewFolder(), "letter.pdf"), "SECRET", "public");
        var (batch, document) = Batch(pdf, 0.1, 0.08, 0.5, 0.06);
        var settings = new ZoneRemovalSettings { ZoneRemovalMode = ZoneRemovalModes.FullRedactionLegacy, MaxDegreeOfParallelism = 1, FillColor = fill };

        new ZoneRemover(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, settings, null);

        var medium = Assert.Single(document.Media);
        using var result = PdfDocument.Open(medium.FileName);
        Assert.DoesNotContain("SECRET", result.GetPage(1).Text);
#pragma warning disable CA1416
        using var page = PDFtoImage.Conversion.ToImage(File.ReadAllBytes(medium.FileName), page: 0, options: new PDFtoImage.RenderOptions(Dpi: 72));
#pragma warning restore CA1416
        Assert.InRange(page.GetPixel(100, 87).Red, lowestRed, highestRed);
    }

    /// <summary>
    /// ZoneRemover.EraseFields hands every zone of the document to each OCR page: a zone on the second page, listed
    /// first, must not stop the first page's zone from taking its word out of the OCR text.
    /// </summary>
    [Fact]
    public void EachOcrPageLosesTheWordsUnderItsOwnZone()
    {
        var pdf = TestPdf.Write(Path.Combine(TestPdf.NewFolder(), "letter.pdf"), "SECRET", "HIDDEN");
        var (batch, document) = Batch(pdf, 0.1, 0.08, 0.5, 0.06);
        var zoneOnPageTwo = new OcrLine { Words = { new OcrWord { PageIndex = 1, Left = 0.1, Top = 0.08, Width = 0.5, Height = 0.06, Text = "zone" } } };
        document.ExtractionResults.Results.Insert(0, new ExtractionResult
        {
            ExtractionField = new ExtractionField { Name = "Other" },
            Alternatives = new List<IAlternative> { new Alternative { Value = "zone", Line = zoneOnPageTwo } },
        });
        OcrPage Page(int index, string text)
        {
            // The word box spans 0.12 to 0.32 across and 0.09 to 0.12 down, inside the zone's 0.1
            // to 0.6 and 0.08 to 0.14 on either page.
            var page = new OcrPage { Words = { new OcrWord { Left = 0.12, Top = 0.09, Width = 0.2, Height = 0.03, Text = text } } };
            page.PageIndex = index;
            return page;
        }
        // One OCR result holds both pages, so both zones are matched against the same result.
        document.Media[0].OcrResults.Add(new OcrResult { ResultType = RecogResultTypes.Ocr, Pages = { Page(0, "SECRET"), Page(1, "HIDDEN") } });
        var settings = new ZoneRemovalSettings { ZoneRemovalMode = ZoneRemovalModes.FullRedactionLegacy, MaxDegreeOfParallelism = 1 };

        new ZoneRemover(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, settings, null);

        // Both pages end empty: page 0 loses its word to the first-page zone, and page 1 loses its
        // word to the zone inserted first.
        Assert.All(document.Media[0].OcrResults.Single().Pages, page => Assert.Empty(page.Words));
    }

    [Fact]
    public void OnlyPdfMediaHaveZonesRemoved()
    {
        var tif = Path.Combine(TestPdf.NewFolder(), "scan.tif");
        File.WriteAllBytes(tif, new byte[] { 0 });
        var (batch, _) = Batch(tif, 0.1, 0.1, 0.2, 0.05);

        // Assert.Throws needs the exact type, so the remover must throw a plain Exception, not a
        // subclass.
        var error = Assert.Throws<Exception>(() => new ZoneRemover(new Progress<ProgressMessage>(), 1, CancellationToken.None)
            .Execute(batch, new ZoneRemovalSettings { ZoneRemovalMode = ZoneRemovalModes.FullRedactionLegacy }, null));
        Assert.Equal("Zone removal can only be applied to PDF", error.Message);
    }
}
