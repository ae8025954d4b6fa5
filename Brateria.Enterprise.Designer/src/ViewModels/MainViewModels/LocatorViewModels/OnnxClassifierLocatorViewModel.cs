/*
 * Backs the designer panel for an ONNX classifier locator. Its properties read and write straight
 * through to the locator's settings and raise change notifications for bound controls. Changing
 * the model folder rebuilds the list of model versions offered for selection. The test commands
 * and the export command all go through Run, which works on a cloned copy of the settings in a
 * background task, streams progress text into Status and adds classifier results to Results on the
 * UI thread. Export follows one of two paths: a batch import from a golden set CSV when one is
 * set, otherwise a per-document export under TrainingLabel.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.ClassBuilderBert;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels;
using System.IO;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Brateria.Enterprise.Activities.Extraction.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

public sealed class OnnxClassifierLocatorViewModel : BaseLocatorViewModel
{
    /// <summary>
    /// Casts the base Locator on every read, so the locator passed to the constructor must be an
    /// OnnxClassifierLocator or each property access throws InvalidCastException.
    /// </summary>
    public OnnxClassifierLocator Settings => (OnnxClassifierLocator)Locator;
    public IReadOnlyList<string> ModelVersions { get; private set; } = [];
    public RadObservableCollection<OnnxClassifierResult> Results { get; } = [];
    public ProfileStringSelectViewModel RecognitionSettingsVm { get; }

    public OnnxClassifierLocatorViewModel(BaseLocator locator) : base(locator)
    {
        RecognitionSettingsVm = new ProfileStringSelectViewModel("Ocr Settings",
            ProfilesCollection.OcrSettingsProfiles, Settings.OcrSettings, typeof(OcrSettingsViewModel),
            Locator, this);
        RefreshModelVersions();
        BrowseModelCommand = new DelegateCommand(_ =>
        {
            var browser = new BrowseHandler();
            if (browser.FolderBrowserDialog()) ModelFolder = browser.SelectedLocation;
        });
        // Export always works on the selected test documents (multiple is true), never on the
        // single test file.
        ExportTrainingCommand = new DelegateCommand(async _ => await Run(true, true));
        BrowseGoldenCommand = new DelegateCommand(_ =>
        {
            var browser = new BrowseHandler { DefaultFilter = "Golden set CSV|*.csv" };
            if (browser.OpenFileDialog()) GoldenSetPath = browser.SelectedLocation;
        });
    }

    public string ModelFolder
    {
        get => Settings.ModelFolder;
        set
        {
            Settings.ModelFolder = value;
            OnPropertyChanged(nameof(ModelFolder));
            // The version list is rebuilt after the new folder is stored, so it is read from that
            // folder.
            RefreshModelVersions();
        }
    }

    public string ActiveModel
    {
        get => Settings.ActiveModel;
        set
        {
            // Blank input is ignored, but the notification is still raised so a bound selector
            // shows the stored model again.
            if (!string.IsNullOrWhiteSpace(value)) Settings.ActiveModel = value;
            OnPropertyChanged(nameof(ActiveModel));
        }
    }

    public string SearchablePages
    {
        get => Settings.Region.SearchablePages;
        set
        {
            Settings.Region.SearchablePages = value;
            OnPropertyChanged(nameof(SearchablePages));
        }
    }

    public LocatorOcrTypes LocatorOcrType
    {
        get => Settings.LocatorOcrType;
        set
        {
            Settings.LocatorOcrType = value;
            // Only ShowRecogSettings is notified; no change notification is raised for
            // LocatorOcrType itself.
            OnPropertyChanged(nameof(ShowRecogSettings));
        }
    }

    public bool ShowRecogSettings => LocatorOcrType != LocatorOcrTypes.ExistingTextOnly;

    public Guid LocatorPageIgnoreId
    {
        get => Settings.LocatorPageIgnoreId;
        set => Settings.LocatorPageIgnoreId = value;
    }

    /// <summary>
    /// Builds the choices for the page-ignore locator on every read. A "None" entry keyed by
    /// Guid.Empty comes first, followed by every other locator except this one and any
    /// classification locator.
    /// </summary>
    public IEnumerable<KeyValuePair<Guid, string>> ExclusionLocators =>
        new[] { new KeyValuePair<Guid, string>(Guid.Empty, "None") }
            .Concat(LocatorsCollection.AllItems
                .Where(l => l.Id != Settings.Id && l is not IClassificationLocator)
                .Select(l => new KeyValuePair<Guid, string>(l.Id, l.Name)));

    public string? TrainingLabel { get; set; }

    public string GoldenSetPath
    {
        get => Settings.GoldenSetPath;
        set
        {
            Settings.GoldenSetPath = value;
            OnPropertyChanged(nameof(GoldenSetPath));
        }
    }

    public string? Status { get; private set; }
    public DelegateCommand BrowseModelCommand { get; }
    public DelegateCommand ExportTrainingCommand { get; }
    public DelegateCommand BrowseGoldenCommand { get; }

    public void RefreshModelVersions()
    {
        // "active" is always the first entry. Versions flagged Active are filtered out below, so
        // the current model is not listed twice.
        var versions = new List<string> { "active" };
        try
        {
            if (!string.IsNullOrWhiteSpace(ModelFolder))
                versions.AddRange(BuilderWorkspace.Versions(Settings.ResolvedModelFolder)
                    .Where(v => !v.Active).Select(v => v.Name));
        }
        catch (Exception ex)
        {
            // If reading the folder fails, the list keeps only "active" and the current selection,
            // and the error goes to Status instead of being thrown.
            Status = ex.Message;
            OnPropertyChanged(nameof(Status));
        }
        // Keeps the stored selection available. For example, a stored "v3" with a folder listing
        // active, v1 and v2 gives active, v1, v2, v3.
        if (!versions.Contains(ActiveModel)) versions.Add(ActiveModel);
        ModelVersions = versions;
        OnPropertyChanged(nameof(ModelVersions));
        OnPropertyChanged(nameof(ActiveModel));
    }

    /// <summary>
    /// Both overrides are async void, so Run catches every exception itself.
    /// </summary>
    protected override async void ProcessTestFile() => await Run(false, false);
    protected override async void ProcessTestDocuments() => await Run(true, false);

    private async Task Run(bool multiple, bool export)
    {
        // Guards against a second run starting while one is in progress.
        if (IsBusy) return;
        List<string> files = !multiple ? [TestFileName]
            : [.. TestDocumentsViewModel.Instance.Documents.Where(d => d.IsSelected).Select(d => d.FullName)];
        if (files.Count == 0) { Status = "Select test documents first."; OnPropertyChanged(nameof(Status)); return; }
        var label = TrainingLabel;
        var documentRoot = TestDocumentsViewModel.Instance.DocumentsFolder;
        // The background work reads this clone, not Settings, so panel edits made during the run
        // do not reach it.
        var locator = ObjectCopier.Clone(Settings);
        // Each run gets a new token source. ActionCancel cancels it, and the finally block
        // disposes and clears it.
        cts = new();
        IsBusy = true;
        ActionCancel = () => cts.Cancel();
        Results.Clear();
        try
        {
            // Progress<T> captures the UI context here, so the Status updates from the background
            // task are posted back to it.
            IProgress<ProgressMessage> progress = new Progress<ProgressMessage>(m => { Status = m.Text; OnPropertyChanged(nameof(Status)); });
            await Task.Run(() =>
            {
                // With a golden set configured, the whole batch is imported in this block, which
                // returns without reaching the per-file loop.
                if (export && !string.IsNullOrWhiteSpace(locator.GoldenSetPath))
                {
                    var model = BuilderWorkspace.Load(locator.ResolvedModelFolder);
                    var golden = SelectionListGoldenSet.LoadForClassifier(
                        ProjectsCollection.ParseRelativePath(locator.GoldenSetPath, locator.ProjectId),
                        model.CatalogLabels);
                    // If the model has no labels yet, the catalog is built from golden rows that
                    // are not ignored and not the unmatched marker, deduplicated
                    // case-insensitively and sorted ordinally. For example, Invoice, invoice and
                    // Receipt give two labels, keeping the first-seen spelling. Otherwise the
                    // catalog is null and the model's own labels are used.
                    var catalog = model.CatalogLabels.Count == 0
                        ? golden.Rows.Where(r => !r.Ignore && r.ExpectedProcessKey != "__SELECTIONLIST_UNMATCHED__")
                            .Select(r => r.ExpectedProcessKey).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(l => l, StringComparer.Ordinal).ToArray()
                        : null;
                    // A new catalog needs at least two distinct labels.
                    if (catalog is not null && catalog.Length < 2)
                        throw new InvalidDataException("The first golden set export requires at least two distinct document labels.");
                    // The callback gives Prepare each document's text: it loads any stored OCR,
                    // reads the text through the cloned locator, then stores the OCR results back.
                    var preview = SelectionListModelImport.Prepare(files, documentRoot, golden,
                        "training", path =>
                        {
                            var document = new WorkflowDocument(Path.GetFileName(path), path);
                            document.Media[0].OcrResults = OcrResultHandler.LoadOcrResults(path, UseExistingRecogFiles);
                            var text = locator.ReadText(document, progress, cts.Token);
                            OcrResultHandler.StoreOcrResults(document);
                            return text;
                        }, cts.Token);
                    // Stops with the listed errors, or a general message if there are none, when
                    // nothing can be imported.
                    if (!preview.CanImport)
                        throw new InvalidDataException(preview.Errors.Count > 0 ? string.Join(Environment.NewLine, preview.Errors)
                            : "No selected documents have a usable golden label and text.");
                    // Maps any casing of a label to its catalog spelling, so a golden label
                    // "invoice" is imported as "Invoice". A label missing from the catalog throws
                    // KeyNotFoundException, which the general catch reports.
                    var canonical = (catalog ?? model.CatalogLabels.ToArray()).ToDictionary(l => l, StringComparer.OrdinalIgnoreCase);
                    var rows = preview.Documents.Select(d => new ClassifierTrainingImport(canonical[d.Label], d.Text,
                        d.Source, d.GroupId, locator.TextProfile())).ToArray();
                    var result = BuilderWorkspace.ImportBatch(locator.ResolvedModelFolder, rows, catalog, cts.Token);
                    // This summary reaches Status through progress. The later Status assignment is
                    // skipped for the golden-set path, so the summary is what remains shown.
                    progress.Report(new($"{result.Imported} document(s) exported; {result.Duplicates} already present; {preview.Skipped.Count} skipped." +
                        (catalog is null ? "" : $" Initialized {catalog.Length} document labels from the golden set.")));
                    return;
                }
                foreach (var file in files)
                {
                    // Cancellation is checked between files, and results from files already
                    // processed remain in Results.
                    cts.Token.ThrowIfCancellationRequested();
                    var document = new WorkflowDocument(Path.GetFileName(file), file);
                    document.Media[0].OcrResults = OcrResultHandler.LoadOcrResults(file, UseExistingRecogFiles);
                    // Export uses the label captured before the task started, not the current
                    // TrainingLabel.
                    if (export) locator.ExportTraining(document, label!, progress, cts.Token);
                    else
                    {
                        locator.Execute(null, [document], 0, progress, cts.Token);
                        // Results is bound to the UI, so new items are added on the dispatcher,
                        // and the loop waits until they are added.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            foreach (var result in locator.Results.OfType<OnnxClassifierResult>())
                                Results.Add(result);
                        });
                    }
                    // Runs for both testing and export, after each document.
                    OcrResultHandler.StoreOcrResults(document);
                }
            });
            // Only runs without a golden set report a document count.
            if (!export || string.IsNullOrWhiteSpace(locator.GoldenSetPath))
                Status = $"{files.Count} document(s) {(export ? "exported for training" : "tested")}.";
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a status only, with no popup.
            Status = "Cancelled. Completed results remain available.";
        }
        catch (Exception ex)
        {
            // Other failures go to both Status and an error popup.
            Status = ex.Message;
            Brateria.Enterprise.Common.UI.Gui.MessageHandler.SendPopupError("ONNX classifier", ex.Message);
        }
        finally
        {
            // Always clears the busy flag and releases the token source. A single Status
            // notification then covers the assignments made above.
            IsBusy = false;
            cts.Dispose();
            cts = null;
            OnPropertyChanged(nameof(Status));
        }
    }
}
