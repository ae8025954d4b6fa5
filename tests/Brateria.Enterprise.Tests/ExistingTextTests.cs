/*
 * Checks that the recognizer reads a PDF's existing text layer, limited to chosen pages, and that
 * results saved as an ORF file are loaded onto a document and come back through the extraction's
 * OCR result provider. The second class saves OCR settings to XML and loads them into a new object
 * to compare the two profiles.
 */
using Brateria.Enterprise.Activities.Recognition;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class ExistingTextTests
{
    [Fact]
    public void RecognizerReadsTheExistingTextOfTheIncludedPagesOnly()
    {
        var pdf = TestPdf.Write(Path.Combine(TestPdf.NewFolder(), "text.pdf"), "first", "second", "third");

        // Page indexes are zero-based: index 1 selects the second of three pages, so one result
        // with one page and one word comes back.
        var results = new Recognizer(null, 1, CancellationToken.None).PerformOcr(pdf, new OcrSettings(), new List<int> { 1 });

        var page = Assert.Single(Assert.Single(results).Pages);
        Assert.Equal("second", Assert.Single(page.Words).Text);
    }

    [Fact]
    public void TheRecognizedTextSavedAsAnOrfReachesTheExtractionOfTheDocument()
    {
        var folder = TestPdf.NewFolder();
        var pdf = TestPdf.Write(Path.Combine(folder, "scan.pdf"), "Factuur", "Totaal");
        var orf = Path.Combine(folder, "scan.pdf.orf");
        // Both pages are read, and the results are written to an .orf file beside the PDF.
        Crypto.SerializeOcrResults(orf, new Recognizer(null, 1, CancellationToken.None).PerformOcr(pdf, new OcrSettings(), new List<int> { 0, 1 }));
        var doc = new WorkflowDocument("scan.pdf", pdf);

        // Loads the saved results onto the document before the extraction helper asks for them.
        InventoryOrf.Load(doc, orf, new[] { pdf });
        var result = new Brateria.Enterprise.Activities.Extraction.Helpers.OcrResultProvider(1, null, CancellationToken.None)
            .GetOrGenerateOcrResult(doc, Guid.NewGuid(), null, LocatorOcrTypes.ExistingTextOnly, true, null);

        // Each page yields one word, in page order.
        Assert.Equal(new[] { "Factuur", "Totaal" }, result.Pages.Select(p => Assert.Single(p.Words).Text));
    }
}

public class RecognitionSettingsTests
{
    [Fact]
    public void OcrSettingsSavedToXmlLoadBackAsTheSameProfile()
    {
        var saved = new OcrSettings { Name = "Text layer", IncludedBarcodeSettingsId = Guid.NewGuid(), CreatePreviewImage = true };
        var xml = new System.Xml.XmlDocument();
        var element = saved.SaveToXml(xml);

        // Loaded into a fresh object, so every compared value must come from the XML.
        var loaded = (OcrSettings)new OcrSettings().LoadFromXml(element, false);

        // The engine type is never set on the saved profile and comes back as ExistingText.
        Assert.Equal((saved.Id, "Text layer", saved.IncludedBarcodeSettingsId, true, Brateria.Enterprise.Activities.Recognition.Settings.Engines.OcrEngineTypes.ExistingText),
            (loaded.Id, loaded.Name, loaded.IncludedBarcodeSettingsId, loaded.CreatePreviewImage, loaded.OcrEngineType));
    }

    [Fact]
    public void ARegionWithAFractionalPositionAndSizeLoadsBackUnchanged()
    {
        var saved = new OcrSettings { Name = "Header", Region = { LocX = 12.5, LocY = 7.25, Width = 50.5, Height = 10.75 } };
        var xml = new System.Xml.XmlDocument();
        var element = saved.SaveToXml(xml);

        var loaded = (OcrSettings)new OcrSettings().LoadFromXml(element, false);

        // Fractional positions and sizes survive the round trip without rounding.
        Assert.Equal((12.5, 7.25, 50.5, 10.75), (loaded.Region.LocX, loaded.Region.LocY, loaded.Region.Width, loaded.Region.Height));
    }
}
