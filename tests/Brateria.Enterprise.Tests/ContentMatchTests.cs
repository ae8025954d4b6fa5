using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class ContentMatchTests
{
    static ContentMatchTests() => FormatLocator.GetExtractionOcrSettings += _ => new OcrSettings();

    private const string Catalog = """
        { "processen": [
          { "id": "Vergunning", "verbatim": { "titel": "Omgevingsvergunning aanvraag", "toelichting": "aanvraag bouwen verbouwen", "voorbeelden": ["bouwtekening dakkapel"] } },
          { "id": "Factuur", "verbatim": { "titel": "Factuur betaling", "toelichting": "rekening bedrag btw", "voorbeelden": ["factuurnummer vervaldatum"] } }
        ] }
        """;

    /// <summary>A locator on the catalog above reading the PDF text layer; Ollama is pointed at a closed port.</summary>
    private static ContentMatchLocator NewLocator(string folder, AdaptiveLexicalMode mode, string catalog = Catalog)
    {
        File.WriteAllText(Path.Combine(folder, "catalog.json"), catalog);
        return new ContentMatchLocator
        {
            CatalogPath = Path.Combine(folder, "catalog.json"),
            OllamaEndpoint = "http://127.0.0.1:9",
            LocatorOcrType = LocatorOcrTypes.ExistingTextOnly,
            AdaptiveLexicalMode = mode,
            AdaptiveModelPath = Path.Combine(folder, "adaptive"),
        };
    }

    private static WorkflowDocument Document(string folder, string text) =>
        new("letter.pdf", TestPdf.Write(Path.Combine(folder, Guid.NewGuid() + ".pdf"), text));

    private static string Classify(ContentMatchLocator locator, WorkflowDocument document, List<ProgressMessage> log = null)
    {
        locator.Execute(null, new List<WorkflowDocument> { document }, 1, new Log(log ?? new()), CancellationToken.None);
        return locator.Results.FirstOrDefault()?.Type;
    }

    [Fact]
    public void ADocumentIsClassifiedByTheCatalogTermsWithoutModelOrOllama()
    {
        var folder = TestPdf.NewFolder();
        var locator = NewLocator(folder, AdaptiveLexicalMode.Off);

        Assert.Equal("Factuur", Classify(locator, Document(folder, "factuur btw bedrag factuurnummer")));
        Assert.Equal("Vergunning", Classify(locator, Document(folder, "aanvraag omgevingsvergunning dakkapel")));
    }

    [Fact]
    public void ReviewFeedbackTeachesTheAdaptiveModelAndALaterDecisionFollowsIt()
    {
        var folder = TestPdf.NewFolder();
        var locator = NewLocator(folder, AdaptiveLexicalMode.ReplayPa5Layout);
        var document = Document(folder, "brief over de aanvraag van een bouwvergunning");
        Assert.Equal("Vergunning", Classify(locator, document));

        locator.ApplyAdaptiveFeedback(document, document.Media[0].OcrResults[0], "factuur");

        Assert.Equal("Factuur", Classify(locator, document));
        // The feedback was saved: another locator on the same model folder decides the same.
        Assert.Equal("Factuur", Classify(NewLocator(folder, AdaptiveLexicalMode.ReplayPa5Layout), document));
    }

    [Fact]
    public void FeedbackOrAModelThatDoesNotFitTheCatalogChangesNothing()
    {
        var folder = TestPdf.NewFolder();
        var locator = NewLocator(folder, AdaptiveLexicalMode.ReplayPa5Layout);
        var document = Document(folder, "brief over de aanvraag van een bouwvergunning");
        Assert.Equal("Vergunning", Classify(locator, document));

        Assert.Throws<InvalidOperationException>(() => locator.ApplyAdaptiveFeedback(document, document.Media[0].OcrResults[0], "Bezwaar"));
        Assert.Equal("Vergunning", Classify(NewLocator(folder, AdaptiveLexicalMode.ReplayPa5Layout), document));

        // The saved model knows two types; a catalog with a third is refused for the document with a warning.
        var log = new List<ProgressMessage>();
        var grown = NewLocator(folder, AdaptiveLexicalMode.ReplayPa5Layout, Catalog.Replace("""{ "id": "Factuur",""", """{ "id": "Bezwaar", "verbatim": { "titel": "Bezwaar" } }, { "id": "Factuur","""));
        Assert.Null(Classify(grown, document, log));
        Assert.Contains(log, m => m.Type == ProgressTypes.Warning && m.Text.Contains("labels do not match"));
    }

    private sealed class Log(List<ProgressMessage> messages) : IProgress<ProgressMessage>
    {
        public void Report(ProgressMessage message) => messages.Add(message);
    }
}
