/*
 * Trains a selection-list model through the Python worker and then classifies a new PDF with it.
 * Seven one-page PDFs are written for each catalog label, using words specific to that label. The
 * first two of each label are imported into the model root and training is refused. The other five
 * are then added, a version is trained and activated, and the SelectionListModelLocator predicts
 * the label of a letter that uses "factuur" words.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.SelectionListBuilder;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class SelectionListBuilderTests
{
    /// <summary>
    /// The locator asks for OCR settings through a static event. One handler returning default
    /// settings is added for the whole class.
    /// </summary>
    static SelectionListBuilderTests() => FormatLocator.GetExtractionOcrSettings += _ => new OcrSettings();

    /// <summary>
    /// Goes five folders up from the test output folder to reach the SelectionListBuilder project
    /// and its python/worker.py.
    /// </summary>
    private static readonly string WorkerScript = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..",
        "Brateria.Enterprise.SelectionListBuilder", "python", "worker.py"));

    /// <summary>
    /// The catalog has three process keys, each matched by one entry in Labels. The same JSON feeds
    /// both the golden set and the dataset import.
    /// </summary>
    private const string Catalog = """
        { "catalogId": "processen", "catalogVersion": "1", "processes": [
          { "processKey": "factuur", "official": { "title": "Factuur" } },
          { "processKey": "vergunning", "official": { "title": "Omgevingsvergunning" } },
          { "processKey": "bezwaar", "official": { "title": "Bezwaarschrift" } } ] }
        """;

    /// <summary>
    /// Each {0} is filled with the document number, so every PDF of a label gets different text.
    /// </summary>
    private static readonly (string Label, string Words)[] Labels =
    [
        ("factuur", "Factuur nummer {0} bedrag euro btw betaling vervaldatum"),
        ("vergunning", "Omgevingsvergunning aanvraag {0} bouwen dakkapel gemeente"),
        ("bezwaar", "Bezwaarschrift {0} tegen het besluit beroep termijn"),
    ];

    [Fact]
    public void TrainingOnImportedDocumentsPublishesAVersionWhoseModelTheLocatorClassifiesWith()
    {
        var folder = TestPdf.NewFolder();
        // The install step: worker.py beside runtime/python.exe, a link to the system Python 3.
        var python = Directory.CreateDirectory(Path.Combine(folder, "python", "runtime")).Parent!.FullName;
        File.Copy(WorkerScript, Path.Combine(python, "worker.py"));
        // runtime/python.exe is a symbolic link to the system Python 3, so the test host must
        // allow symbolic links and have that interpreter installed.
        File.CreateSymbolicLink(Path.Combine(python, "runtime", "python.exe"), "/usr/bin/python3");
        var root = Path.Combine(folder, "model");
        var locator = new SelectionListModelLocator { ModelRoot = root, LocatorOcrType = LocatorOcrTypes.ExistingTextOnly };
        // Numbers 1 to 7 for each of three labels give 21 PDFs. First marks numbers 1 and 2, so
        // the first import has 6 documents and the second has 15.
        var documents = Labels.SelectMany(label => Enumerable.Range(1, 7).Select(i => (label.Label, First: i <= 2,
            File: TestPdf.Write(Path.Combine(folder, label.Label + i + ".pdf"), string.Format(label.Words, i))))).ToList();
        // The golden CSV lists each file name with its expected process key, separated by
        // semicolons, under a header row.
        File.WriteAllLines(Path.Combine(folder, "golden.csv"), documents.Select(d => Path.GetFileName(d.File) + ";" + d.Label).Prepend("FileName;ExpectedProcessKey"));
        var golden = SelectionListGoldenSet.LoadForModel(Path.Combine(folder, "golden.csv"), ModelJsonCatalog());
        var runner = new BuilderRunner(python);

        // Two documents of each label, as the Designer exports them, are fewer than a training needs.
        Import(locator, root, golden, documents.Where(d => d.First).Select(d => d.File));
        // With only 2 documents per label, training throws, and the exact message is asserted.
        var refused = Assert.Throws<InvalidOperationException>(() => runner.RunAsync(root, "train").GetAwaiter().GetResult());
        Assert.Equal("Insufficient training documents or process labels.", refused.Message);

        // The remaining 15 documents go into the same root, leaving 7 per label, and this time the
        // training run returns a version id.
        Import(locator, root, golden, documents.Where(d => !d.First).Select(d => d.File));
        var version = runner.RunAsync(root, "train").GetAwaiter().GetResult();
        // Activate makes the trained version the one the locator classifies with.
        BuilderRunner.Activate(root, version);

        var letter = new WorkflowDocument("letter.pdf", TestPdf.Write(Path.Combine(folder, "letter.pdf"), "Wij ontvingen uw factuur, het bedrag met btw is betaald"));
        // One document gives one result. The expected key together with the same version id shows
        // that the activated model made the prediction, and the status is "Review".
        locator.Execute(null, [letter], 1, new Progress<ProgressMessage>(), CancellationToken.None);
        var result = Assert.IsType<SelectionListModelLocatorResult>(Assert.Single(locator.Results));
        Assert.Equal(("factuur", version), (result.SuggestedProcessKey, result.Prediction.VersionId));
        Assert.Equal("Review", result.DecisionStatus);
    }

    private static SelectionListCatalog ModelJsonCatalog() =>
        System.Text.Json.JsonSerializer.Deserialize<SelectionListCatalog>(Catalog, SelectionListModel.ModelJson.Options)!;

    /// <summary>The Designer's export: the golden labels of the files, their text as the locator reads it, into the model root.</summary>
    private static void Import(SelectionListModelLocator locator, string root, SelectionListGoldenSet golden, IEnumerable<string> files)
    {
        // Prepare checks the files against the golden set and reads their text through the
        // locator's own ReadText, so training sees text the way classification reads it.
        var preview = SelectionListModelImport.Prepare(files, null, golden, "training", path =>
            locator.ReadText(new WorkflowDocument(Path.GetFileName(path), path), new Progress<ProgressMessage>(), CancellationToken.None), CancellationToken.None);
        // If the preview refuses the import, its errors are joined into the failure message.
        Assert.True(preview.CanImport, string.Join("; ", preview.Errors));
        // The catalog goes in as UTF-8 bytes, together with the locator's text profile and the
        // same "training" name used for the preview.
        DatasetStore.ImportFromLocator(root, System.Text.Encoding.UTF8.GetBytes(Catalog), locator.TextProfile(), "training", preview.Documents);
    }
}
