using Brateria.Enterprise.Activities.Annotations;
using Brateria.Enterprise.Activities.Annotations.Settings;
using Brateria.Enterprise.Common.Structures;
using PDFtoImage;
using SkiaSharp;
using UglyToad.PdfPig;
using Xunit;
using ZXing;
using ZXing.Common;

namespace Brateria.Enterprise.Tests;

public class AnnotationTests
{
    private static (WorkflowDocument Doc, Medium Medium) Batch(string folder, params string[] pages)
    {
        var pdf = TestPdf.Write(Path.Combine(folder, "scan.pdf"), pages);
        var medium = new Medium(pdf);
        return (new WorkflowDocument("scan.pdf", pdf) { Media = new List<Medium> { medium } }, medium);
    }

    [Fact]
    public void ATextStampCarriesTheNextCounterValueOntoTheFirstPage()
    {
        var folder = TestPdf.NewFolder();
        var (doc, medium) = Batch(folder, "invoice", "terms");
        var counter = Path.Combine(folder, "counter.txt");
        File.WriteAllText(counter, "41");
        var settings = new TextAnnotationSettings
        {
            Height = 12, LocX = 20, LocY = 20, DocumentLocation = DocumentLocations.FirstPage,
            CounterFileType = CounterFileTypes.Simple, CounterOption = AnnotationCounterOptions.IncrementBefore, CounterFileMinValueLength = 4,
        };

        new AnnotationTextPrinter(new Progress<ProgressMessage>(), 1, CancellationToken.None)
            .PrintText(doc, medium, settings, "INV-{CECounterFile}", counter, new AnnotationOutputData());

        Assert.Equal(Path.Combine(folder, "scan_txt.pdf"), medium.FileName);
        using var pdf = PdfDocument.Open(medium.FileName);
        Assert.Contains("INV-0042", pdf.GetPage(1).Text);
        Assert.DoesNotContain("INV", pdf.GetPage(2).Text);
        Assert.Equal("0042", File.ReadAllText(counter).Trim());
    }

    [Fact]
    public void OnEveryPageTheCounterAdvancesOncePerPageAndKeepsItsZeros()
    {
        var folder = TestPdf.NewFolder();
        var (doc, medium) = Batch(folder, "invoice", "terms");
        var counter = Path.Combine(folder, "counter.txt");
        File.WriteAllText(counter, "0099");
        var settings = new TextAnnotationSettings
        {
            Height = 12, LocX = 20, LocY = 20, DocumentLocation = DocumentLocations.EveryPage,
            CounterFileType = CounterFileTypes.Simple, CounterOption = AnnotationCounterOptions.IncrementAfter,
        };

        new AnnotationTextPrinter(new Progress<ProgressMessage>(), 1, CancellationToken.None)
            .PrintText(doc, medium, settings, "{cecounterfile}", counter, new AnnotationOutputData());

        using var pdf = PdfDocument.Open(medium.FileName);
        Assert.Contains("0099", pdf.GetPage(1).Text);
        Assert.Contains("0100", pdf.GetPage(2).Text);
        Assert.Equal("0101", File.ReadAllText(counter).Trim());
    }

    [Fact]
    public void ABarcodeStampIsReadableFromTheRenderedPage()
    {
        var folder = TestPdf.NewFolder();
        var (doc, medium) = Batch(folder, "invoice");
        var settings = new BarcodeAnnotationSettings
        {
            BarcodeType = AnnotationBarcodeTypes.Code128, Height = 15, LocX = 20, LocY = 20, Resolution = 300,
            DocumentLocation = DocumentLocations.FirstPage,
        };

        new AnnotationBarcodePrinter(new Progress<ProgressMessage>(), 1, CancellationToken.None)
            .PrintBarcode(doc, medium, settings, "DOC-1234", null, new AnnotationOutputData());

        Assert.Equal(Path.Combine(folder, "scan_bc.pdf"), medium.FileName);
        Assert.Equal("DOC-1234", ReadBarcode(medium.FileName));
    }

    [Fact]
    public void AStampOnAnInsertedFirstPageLeavesTheOriginalPagesBehindIt()
    {
        var folder = TestPdf.NewFolder();
        var (doc, medium) = Batch(folder, "invoice", "terms");
        var settings = new TextAnnotationSettings
        {
            Height = 12, LocX = 20, LocY = 20, DocumentLocation = DocumentLocations.FirstPage, PageLocation = PageLocations.Page1,
        };

        new AnnotationTextPrinter(new Progress<ProgressMessage>(), 1, CancellationToken.None)
            .PrintText(doc, medium, settings, "SEPARATOR", null, new AnnotationOutputData());

        using var pdf = PdfDocument.Open(medium.FileName);
        Assert.Equal(new[] { "SEPARATOR", "invoice", "terms" }, pdf.GetPages().Select(p => p.Text.Trim()));
    }

    [Fact]
    public void ABlankPageInsertedAsPageTwoMovesOnlyTheOcrOfTheLaterPages()
    {
        var folder = TestPdf.NewFolder();
        var (doc, medium) = Batch(folder, "invoice", "terms");
        medium.OcrResults.Add(new OcrResult { Pages = { new OcrPage { PageIndex = 0 }, new OcrPage { PageIndex = 1 } } });
        var settings = new TextAnnotationSettings
        {
            Height = 12, LocX = 20, LocY = 20, DocumentLocation = DocumentLocations.FirstPage, PageLocation = PageLocations.Page2,
        };

        new AnnotationTextPrinter(new Progress<ProgressMessage>(), 1, CancellationToken.None)
            .PrintText(doc, medium, settings, "SEPARATOR", null, new AnnotationOutputData());

        Assert.Equal(new[] { 0, 2 }, medium.OcrResults[0].Pages.Select(p => p.PageIndex));
    }

    [Fact]
    public void OnlyPdfMediaCanBeStamped()
    {
        var folder = TestPdf.NewFolder();
        var tif = Path.Combine(folder, "scan.tif");
        File.WriteAllBytes(tif, new byte[] { 0 });
        var medium = new Medium(tif);
        var doc = new WorkflowDocument("scan.tif", tif) { Media = new List<Medium> { medium } };

        var error = Assert.Throws<Exception>(() => new AnnotationTextPrinter(new Progress<ProgressMessage>(), 1, CancellationToken.None)
            .PrintText(doc, medium, new TextAnnotationSettings(), "x", null, new AnnotationOutputData()));
        Assert.Contains("only be applied to PDF", error.Message);
    }

    internal static string? ReadBarcode(string pdfFile)
    {
        using var stream = File.OpenRead(pdfFile);
#pragma warning disable CA1416
        using var page = Conversion.ToImage(stream, page: 0, options: new RenderOptions(Dpi: 200));
#pragma warning restore CA1416
        using var bgra = page.Copy(SKColorType.Bgra8888);
        var source = new RGBLuminanceSource(bgra.Bytes, bgra.Width, bgra.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
        return new MultiFormatReader().decode(new BinaryBitmap(new HybridBinarizer(source)),
            new Dictionary<DecodeHintType, object> { [DecodeHintType.TRY_HARDER] = true })?.Text;
    }
}
