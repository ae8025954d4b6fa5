/*
 * Lets a designer user edit a selection list locator's settings and run it against test documents.
 * Most bound properties write straight through to the locator's settings object and raise change
 * notifications, and the browse commands fill path properties from file or folder dialogs.
 * Single-file and multi-document runs execute the locator and pair each first result with its
 * golden set row. They then build an evaluation summary and complete a diagnostic run that was
 * opened before execution. Catalog validation loads the catalog and the optional preselection and
 * reports their ids, versions, counts and SHA-256 hashes, or the exception message.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using static Brateria.Enterprise.Common.UI.Gui.MessageHandler;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

public sealed class SelectionListLocatorViewModel : BaseLocatorViewModel
{
    /// <summary>
    /// Casts Settings to FormatLocator to reach the OCR settings profile, so the selector edits the
    /// same locator instance this view model wraps.
    /// </summary>
    public SelectionListLocatorViewModel(BaseLocator locator) : base(locator)
    {
        RecognitionSettingsVm = new ProfileStringSelectViewModel(
            "Ocr Settings",
            ProfilesCollection.OcrSettingsProfiles,
            ((FormatLocator)Settings).OcrSettings,
            typeof(OcrSettingsViewModel), Locator, this);
    }

    public RadObservableCollection<SelectionListDesignerResult> Results { get; } = new();
    /// <summary>
    /// Hides the base Settings and casts Locator on every read, so a locator that is not a
    /// SelectionListLocator throws InvalidCastException on first access.
    /// </summary>
    public new SelectionListLocator Settings => (SelectionListLocator)Locator;
    public ProfileStringSelectViewModel RecognitionSettingsVm { get; }
    /// <summary>
    /// Hides the base value so the OCR option is always shown for this locator type.
    /// </summary>
    public new Visibility PerformOcrVisibility => Visibility.Visible;
    /// <summary>
    /// Value and description pairs of the diagnostic output modes, rebuilt on every read of the
    /// property.
    /// </summary>
    public IEnumerable<KeyValuePair<string, string>> DiagnosticModes => Common.EnumHelper.GetAllValuesAndDescriptions<SelectionListDiagnosticOutputMode>();

    /// <summary>
    /// Hides the base property and stores the OCR type on the FormatLocator view of the same
    /// settings object.
    /// </summary>
    new public LocatorOcrTypes LocatorOcrType
    {
        get => ((FormatLocator)Settings).LocatorOcrType;
        set
        {
            ((FormatLocator)Settings).LocatorOcrType = value;
            OnPropertyChanged(nameof(LocatorOcrType));
        }
    }

    public string CandidateTypesExtractionFieldName
    {
        get => Settings.CandidateTypesExtractionFieldName;
        set
        {
            Settings.CandidateTypesExtractionFieldName = value;
            OnPropertyChanged(nameof(CandidateTypesExtractionFieldName));
        }
    }

    public string SelectionListIdFilter
    {
        get => Settings.SelectionListIdFilter;
        set
        {
            Settings.SelectionListIdFilter = value;
            OnPropertyChanged(nameof(SelectionListIdFilter));
        }
    }

    public string CatalogPath
    {
        get => Settings.CatalogPath;
        set
        {
            Settings.CatalogPath = value;
            OnPropertyChanged(nameof(CatalogPath));
        }
    }

    public Guid CandidateTypesScriptLocatorId
    {
        get => Settings.CandidateTypesScriptLocatorId;
        set
        {
            Settings.CandidateTypesScriptLocatorId = value;
            OnPropertyChanged(nameof(CandidateTypesScriptLocatorId));
        }
    }

    /// <summary>
    /// Iterator, re-run on each enumeration: an entry with Guid.Empty comes first and stands for no
    /// script filter, followed by script locators sorted case-insensitively by name. If the stored
    /// id matches no script locator, it is appended with a placeholder label so the current
    /// selection still has an item to bind to. For example, with scripts B and a and a stored id of
    /// a deleted script, the list is None, a, B, then the missing entry.
    /// </summary>
    public IEnumerable<KeyValuePair<Guid, string>> CandidateTypesScriptLocators
    {
        get
        {
            yield return new KeyValuePair<Guid, string>(Guid.Empty, "(None - all types)");
            foreach (var script in LocatorsCollection.ScriptLocators.OfType<ScriptLocator>().OrderBy(script => script.Name, StringComparer.OrdinalIgnoreCase))
            {
                yield return new KeyValuePair<Guid, string>(script.Id, script.Name);
            }
            if (Settings.CandidateTypesScriptLocatorId != Guid.Empty && !LocatorsCollection.ScriptLocators.OfType<ScriptLocator>().Any(script => script.Id == Settings.CandidateTypesScriptLocatorId))
            {
                yield return new KeyValuePair<Guid, string>(Settings.CandidateTypesScriptLocatorId, "(Missing script locator - select another)");
            }
        }
    }

    public bool ResolveSubprocesses
    {
        get => Settings.ResolveSubprocesses;
        set
        {
            Settings.ResolveSubprocesses = value;
            OnPropertyChanged(nameof(ResolveSubprocesses));
        }
    }
    public string PreselectionPath
    {
        get => Settings.PreselectionPath;
        set
        {
            Settings.PreselectionPath = value;
            OnPropertyChanged(nameof(PreselectionPath));
        }
    }
    public string GoldenSetPath
    {
        get => Settings.GoldenSetPath;
        set
        {
            Settings.GoldenSetPath = value;
            OnPropertyChanged(nameof(GoldenSetPath));
        }
    }

    public string GoldenSetTypeFilterRegex
    {
        get => Settings.GoldenSetTypeFilterRegex;
        set
        {
            Settings.GoldenSetTypeFilterRegex = value;
            OnPropertyChanged(nameof(GoldenSetTypeFilterRegex));
        }
    }

    public SelectionListDiagnosticOutputMode DiagnosticOutputMode
    {
        get => Settings.DiagnosticOutputMode;
        set
        {
            Settings.DiagnosticOutputMode = value;
            OnPropertyChanged(nameof(DiagnosticOutputMode));
        }
    }

    public string DiagnosticOutputDirectory
    {
        get => Settings.DiagnosticOutputDirectory;
        set
        {
            Settings.DiagnosticOutputDirectory = value;
            OnPropertyChanged(nameof(DiagnosticOutputDirectory));
        }
    }

    public int DiagnosticTopCandidateCount
    {
        get => Settings.DiagnosticTopCandidateCount;
        set
        {
            Settings.DiagnosticTopCandidateCount = value;
            OnPropertyChanged(nameof(DiagnosticTopCandidateCount));
        }
    }

    public string DiagnosticFeatureHashKey
    {
        get => Settings.DiagnosticFeatureHashKey;
        set
        {
            Settings.DiagnosticFeatureHashKey = value;
            OnPropertyChanged(nameof(DiagnosticFeatureHashKey));
        }
    }

    public int DiagnosticFeatureBucketCount
    {
        get => Settings.DiagnosticFeatureBucketCount;
        set
        {
            Settings.DiagnosticFeatureBucketCount = value;
            OnPropertyChanged(nameof(DiagnosticFeatureBucketCount));
        }
    }

    /// <summary>
    /// Unlike the other pass-through properties, this one reads and writes the settings' Region
    /// object, not the settings themselves.
    /// </summary>
    public string SearchablePages
    {
        get => Settings.Region.SearchablePages;
        set
        {
            Settings.Region.SearchablePages = value;
            OnPropertyChanged(nameof(SearchablePages));
        }
    }

    /// <summary>
    /// Backing field for a message that only ValidateCatalog sets; the setter is private so the
    /// view can only display it.
    /// </summary>
    private string _catalogValidation;
    public string CatalogValidation
    {
        get => _catalogValidation;
        private set
        {
            _catalogValidation = value;
            OnPropertyChanged(nameof(CatalogValidation));
        }
    }

    /// <summary>
    /// Written by UpdateSummary and by both run methods, which prepend or append filter and
    /// diagnostics notes to it.
    /// </summary>
    private string _evaluationSummary;
    public string EvaluationSummary
    {
        get => _evaluationSummary;
        private set
        {
            _evaluationSummary = value;
            OnPropertyChanged(nameof(EvaluationSummary));
        }
    }

    private DelegateCommand _browseCatalogCommand;
    /// <summary>
    /// Each command is created on first read and cached in its field; CanExecute is always true,
    /// and the browse callbacks go through the property setters so change notifications fire.
    /// </summary>
    public DelegateCommand BrowseCatalogCommand => _browseCatalogCommand ??= new DelegateCommand(_ => BrowseJson(value => CatalogPath = value), _ => true);
    private DelegateCommand _browsePreselectionCommand;
    public DelegateCommand BrowsePreselectionCommand => _browsePreselectionCommand ??= new DelegateCommand(_ => BrowseJson(value => PreselectionPath = value), _ => true);
    private DelegateCommand _browseGoldenSetCommand;
    public DelegateCommand BrowseGoldenSetCommand => _browseGoldenSetCommand ??= new DelegateCommand(_ => BrowseCsv(value => GoldenSetPath = value), _ => true);
    private DelegateCommand _browseDiagnosticsCommand;
    public DelegateCommand BrowseDiagnosticsCommand => _browseDiagnosticsCommand ??= new DelegateCommand(_ => BrowseFolder(value => DiagnosticOutputDirectory = value), _ => true);
    private DelegateCommand _validateCatalogCommand;
    public DelegateCommand ValidateCatalogCommand => _validateCatalogCommand ??= new DelegateCommand(_ => ValidateCatalog(), _ => true);
    private DelegateCommand _generateFeatureHashKeyCommand;

    /// <summary>
    /// Fills the key with 32 bytes from the cryptographic random generator, giving 64 lowercase hex
    /// characters.
    /// </summary>
    public DelegateCommand GenerateFeatureHashKeyCommand => _generateFeatureHashKeyCommand ??= new DelegateCommand(_ =>
    {
        DiagnosticFeatureHashKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    }, _ => true);

    protected override void ProcessTestFile()
    {
        // A fresh token source per run; the finally block disposes it and clears IsBusy on success
        // and on failure alike.
        cts = new CancellationTokenSource();
        try
        {
            var progress = new ConsoleProgress<ProgressMessage>(SendMessage);
            // OCR results are loaded, or reused when UseExistingRecogFiles is set, before the
            // progress window opens.
            var results = OcrResultHandler.LoadOcrResults(TestFileName, UseExistingRecogFiles);
            var doc = new WorkflowDocument(Path.GetFileName(TestFileName), TestFileName);
            doc.Media[0].OcrResults = results;
            var stopwatch = Stopwatch.StartNew();
            InitializeProgressWindow(true, "Executing selection list locator ...");
            // Validation runs before the golden set and diagnostic run are set up, so an invalid
            // locator fails without opening a diagnostic run; all error strings are joined into
            // one exception message.
            var validationResult = Locator.Validate();
            if (validationResult.Count > 0)
            {
                throw new InvalidDataException(string.Join(Environment.NewLine, validationResult.Select(value => value.ErrString)));
            }
            var goldenSet = LoadGoldenSet();
            var goldenSetHash = GoldenSetHash();
            // Disposed when the try block exits, including when Execute throws.
            using var diagnosticRun = Settings.BeginDiagnosticRun();
            Locator.Execute(null, [doc], 0, progress, cts.Token);
            OcrResultHandler.StoreOcrResults(doc);
            Results.Clear();
            // Only the first SelectionListLocatorResult is shown; with none, Results stays empty
            // and UpdateSummary reports zero documents.
            var result = Settings.Results.OfType<SelectionListLocatorResult>().FirstOrDefault();
            if (result != null) Results.Add(ToDesignerResult(result, goldenSet?.Find(result.FileName)));
            UpdateSummary();
            // Mirrors the multi-document call with one document, none excluded and no type filter
            // regex; a non-null return is an error text that is appended to the summary.
            var diagnosticError = diagnosticRun.Complete(goldenSet, 1, 0, null, goldenSetHash);
            if (diagnosticError != null) EvaluationSummary += " Diagnostics: " + diagnosticError;
            progWindow?.Dispatcher.Invoke(progWindow.Close);
            SendPopupMessage(Resources.Message_TestCompleted_Title, string.Format(Resources.Message_TestCompleted, stopwatch.ElapsedMilliseconds / 1000.0f));
        }
        catch (Exception e)
        {
            // Any failure, including validation and golden set loading, closes the progress window
            // if one exists and shows only the exception message.
            progWindow?.Dispatcher.Invoke(progWindow.Close);
            SendPopupError(Resources.Message_Error_ProcessingFile_Title, e.Message);
        }
        finally
        {
            cts.Dispose();
            IsBusy = false;
        }
    }

    /// <summary>
    /// Uses cts and progWindow without creating them, so both must be set before this runs; the
    /// returned string is the final evaluation summary.
    /// </summary>
    protected override string ProcessLocatorMulti(IProgress<ProgressMessage> progress)
    {
        Results.Clear();
        EvaluationSummary = string.Empty;
        var goldenSet = LoadGoldenSet();
        var goldenSetHash = GoldenSetHash();
        // The filter combines the golden set with the type regex; Includes is called with the
        // document name and no type.
        var filter = new SelectionListTestFilter(goldenSet, GoldenSetTypeFilterRegex);
        // The selected count is taken before filtering so that summaries can report executed
        // documents against selected ones.
        var documents = TestDocumentsViewModel.Instance.Documents.Where(document => document.IsSelected).ToList();
        var filteredDocuments = documents.Where(document => filter.Includes(document.Name, null)).ToList();
        using var diagnosticRun = Settings.BeginDiagnosticRun();
        // With nothing left to run, the message depends on whether the type filter is active. The
        // diagnostic run is still completed, with every selected document counted as excluded.
        if (filteredDocuments.Count == 0)
        {
            EvaluationSummary = filter.IsEnabled
                ? $"0/{documents.Count} geselecteerde testdocumenten voldoen aan de goldenset-typefilter; geen documenten uitgevoerd."
                : "Geen testdocumenten geselecteerd; geen documenten uitgevoerd.";
            diagnosticRun.Complete(goldenSet, documents.Count, documents.Count, GoldenSetTypeFilterRegex, goldenSetHash);
            return EvaluationSummary;
        }
        for (var index = 0; index < filteredDocuments.Count; index++)
        {
            // Cancellation is checked before each document; the exception propagates to the
            // caller, and the using declaration still disposes the diagnostic run.
            cts.Token.ThrowIfCancellationRequested();
            var testDocument = filteredDocuments[index];
            progWindow.UpdateProgress(string.Format(Resources.LocatorView_ProcessingDocument, index + 1, filteredDocuments.Count, testDocument.Name), index + 1, filteredDocuments.Count);
            var doc = new WorkflowDocument(Path.GetFileName(testDocument.FullName), testDocument.FullName);
            doc.Media[0].OcrResults = OcrResultHandler.LoadOcrResults(testDocument.FullName, UseExistingRecogFiles);
            Locator.Execute(null, [doc], 0, progress, cts.Token);
            OcrResultHandler.StoreOcrResults(doc);
            // When the locator produces no result, a placeholder with Review status is added so
            // that every executed document keeps exactly one row.
            var result = Settings.Results.OfType<SelectionListLocatorResult>().FirstOrDefault()
                ?? new SelectionListLocatorResult { FileNameFull = testDocument.FullName, Document = doc, DecisionStatus = SelectionListDecisionStatus.Review };
            Results.Add(ToDesignerResult(result, goldenSet?.Find(result.FileName)));
        }
        UpdateSummary();
        // Added after UpdateSummary because that method overwrites EvaluationSummary.
        if (filter.IsEnabled) EvaluationSummary = $"Goldenset-typefilter: {filteredDocuments.Count}/{documents.Count} geselecteerde testdocumenten uitgevoerd. " + EvaluationSummary;
        // The second count is the number of documents excluded by the filter; for example, 10
        // selected and 7 matching gives Complete(goldenSet, 10, 3, ...).
        var diagnosticRunError = diagnosticRun.Complete(goldenSet, documents.Count, documents.Count - filteredDocuments.Count, GoldenSetTypeFilterRegex, goldenSetHash);
        if (diagnosticRunError != null) EvaluationSummary += " Diagnostics: " + diagnosticRunError;
        return EvaluationSummary;
    }

    /// <summary>
    /// Returns null when no golden set path is set; otherwise returns the lowercase hex SHA-256 of
    /// the resolved file's bytes, so a missing file throws here.
    /// </summary>
    private string GoldenSetHash()
    {
        if (string.IsNullOrWhiteSpace(GoldenSetPath))
        {
            return null;
        }
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Settings.ResolveProjectPath(GoldenSetPath)))).ToLowerInvariant();
    }

    /// <summary>
    /// The catalog is loaded first because the golden set is resolved against it, so a golden set
    /// path also requires a loadable catalog path; a blank golden set path returns null and skips
    /// both.
    /// </summary>
    private SelectionListGoldenSet LoadGoldenSet()
    {
        if (string.IsNullOrWhiteSpace(Settings.GoldenSetPath))
        {
            return null;
        }
        var catalog = SelectionListCatalogLoader.Load(Settings.ResolveProjectPath(Settings.CatalogPath));
        return SelectionListGoldenSet.LoadForModel(Settings.ResolveProjectPath(Settings.GoldenSetPath), catalog.Catalog);
    }

    /// <summary>
    /// Golden is null when the golden set is absent or has no row for the file name.
    /// </summary>
    private static SelectionListDesignerResult ToDesignerResult(SelectionListLocatorResult actual, SelectionListGoldenRow golden) => new()
    {
        Actual = actual,
        Golden = golden
    };

    private void UpdateSummary()
    {
        // Rows without a golden label are left out of the metrics.
        var evaluations = Results.Where(result => result.Golden != null).Select(result => new SelectionListEvaluationRow { Actual = result.Actual, Golden = result.Golden }).ToList();
        if (evaluations.Count == 0)
        {
            // With no labelled rows, the summary only states how many documents ran.
            EvaluationSummary = $"{Results.Count} document(en); geen goldensetlabels gekoppeld.";
            return;
        }
        var d = SelectionListEvaluationSummary.Calculate(evaluations);
        // "n.v.t." is shown instead of a percentage when there were no valuation cases; P1 formats
        // a ratio to one decimal as a percentage in the current culture.
        var valuationScore = d.ValuationCount == 0 ? "n.v.t." : d.ValuationAccuracy.ToString("P1");
        var subprocessScore = d.SubprocessCount == 0 ? "n.v.t." : $"{d.SubprocessCorrectCount}/{d.SubprocessCount} ({d.SubprocessAccuracy:P1})";
        EvaluationSummary = $"Suggested correct (top-1)={d.ProcessCorrectCount}/{d.Count} ({d.ProcessAccuracy:P1}); correct AutoMatch={d.CorrectAutoMatchCount}/{d.Count} ({d.CorrectAutoMatchRate:P1}); AutoMatch precision={d.AutoMatchPrecision:P1}; coverage={d.AutoMatchCoverage:P1}; top-3={d.TopThreeAccuracy:P1}; macro-F1={d.MacroF1:P1}; valuation={valuationScore}; subprocess={subprocessScore}";
    }

    private void ValidateCatalog()
    {
        try
        {
            var snapshot = SelectionListCatalogLoader.Load(Settings.ResolveProjectPath(Settings.CatalogPath));
            // Preselection is optional and is loaded against the catalog and its SHA-256 hash.
            var preselection = string.IsNullOrWhiteSpace(Settings.PreselectionPath) ? null : SelectionListPreselectionLoader.Load(Settings.ResolveProjectPath(Settings.PreselectionPath), snapshot.Catalog, snapshot.Sha256);
            var preselectionStatus = preselection == null
                ? "preselection uitgeschakeld"
                : $"preselection {preselection.Catalog.PreselectionId} {preselection.Catalog.PreselectionVersion}, {preselection.Catalog.Rules.Count} regels, SHA-256 {preselection.Sha256}";
            // Calibration details are appended only when the preselection carries a calibration.
            if (preselection?.Catalog.Calibration != null)
            {
                preselectionStatus += $", calibration {preselection.Catalog.Calibration.ModelId} {preselection.Catalog.Calibration.ModelVersion}, {preselection.Catalog.Calibration.Profiles.Count} procesprofielen";
            }
            CatalogValidation = $"Valid: {snapshot.Catalog.CatalogId} {snapshot.Catalog.CatalogVersion}, {snapshot.Catalog.Processes.Count} processen, SHA-256 {snapshot.Sha256}; {preselectionStatus}";
        }
        catch (Exception e)
        {
            // Any failure while loading either file becomes an "Invalid" message instead of
            // propagating.
            CatalogValidation = "Invalid: " + e.Message;
        }
    }

    /// <summary>
    /// The callback runs only when the dialog reports a selection, so cancelling leaves the current
    /// path unchanged.
    /// </summary>
    private static void BrowseJson(Action<string> apply)
    {
        var handler = new BrowseHandler { DefaultExtension = ".json", DefaultFilter = "JSON files (.json)|*.json" };
        if (handler.OpenFileDialog()) apply(handler.SelectedLocation);
    }

    private static void BrowseCsv(Action<string> apply)
    {
        var handler = new BrowseHandler { DefaultExtension = ".csv", DefaultFilter = "CSV files (.csv)|*.csv" };
        if (handler.OpenFileDialog()) apply(handler.SelectedLocation);
    }

    /// <summary>
    /// Same pattern as the file helpers, but with a folder picker and no extension filter.
    /// </summary>
    private static void BrowseFolder(Action<string> apply)
    {
        var handler = new BrowseHandler();
        if (handler.FolderBrowserDialog()) apply(handler.SelectedLocation);
    }
}
