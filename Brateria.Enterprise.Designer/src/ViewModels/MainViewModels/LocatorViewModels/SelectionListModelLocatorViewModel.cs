/*
 * View model behind the selection-list model locator editor. Its properties write straight through
 * to the SelectionListModelLocator held in Settings. Its commands test the model on the shared
 * test documents, publish labelled documents into the model's dataset store, split a golden-set
 * CSV, run fusion calibration and validation with a linked ONNX classifier, and export
 * diagnostics. All long work goes through RunOperation, which sets IsBusy, owns the cancellation
 * source and progress window, runs the work on a background thread and re-evaluates every command
 * around the run. EvaluateFiles leaves its results in shared fields (fusionEvaluationRows,
 * fusionClassifierVotes, fusionTrainingHashes/Groups and diagnosticsRun), which FusionOperation
 * and the diagnostics export read afterwards.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.ClassBuilderBert;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Designer.Helper_Classes;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.SelectionListBuilder;
using Brateria.Enterprise.SelectionListModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

public sealed partial class SelectionListModelLocatorViewModel : BaseLocatorViewModel
{
    /// <summary>
    /// Grid rows for the last test run; cleared in TestAsync and filled only through the UI
    /// dispatcher, because EvaluateFiles and FusionOperation run on a background thread.
    /// </summary>
    public RadObservableCollection<SelectionListModelTestResult> Results { get; } = new();
    /// <summary>
    /// Builds the OCR settings selector over the global OCR profiles and this locator's
    /// OcrSettings, then fills ModelVersions for the stored ModelRoot so the version list is ready
    /// before the view binds.
    /// </summary>
    public SelectionListModelLocatorViewModel(BaseLocator locator) : base(locator) { RecognitionSettingsVm = new ProfileStringSelectViewModel("Ocr Settings", Brateria.Enterprise.Core.Settings.ProfilesCollection.OcrSettingsProfiles, Settings.OcrSettings, typeof(OcrSettingsViewModel), Locator, this); RefreshModelVersions(); }
    /// <summary>
    /// RunOperation calls RefreshCommands on entering and leaving the busy state, and
    /// RefreshCommands raises this property's change notification.
    /// </summary>
    public bool IsIdle => !IsBusy;
    public string ModelRoot
    {
        get => Settings.ModelRoot;
        // The version list is read from folders under the root, so every change of root rebuilds
        // it.
        set { Settings.ModelRoot = value; Changed(nameof(ModelRoot)); RefreshModelVersions(); }
    }
    public Guid CandidateTypesScriptLocatorId
    {
        get => Settings.CandidateTypesScriptLocatorId;
        set { Settings.CandidateTypesScriptLocatorId = value; Changed(nameof(CandidateTypesScriptLocatorId)); }
    }
    public IEnumerable<KeyValuePair<Guid,string>> CandidateTypesScriptLocators
    {
        get
        {
            // Guid.Empty means no candidate-type script. FusionOperation will calibrate or
            // validate only while this entry is chosen.
            yield return new(Guid.Empty,"(None - all types)");
            foreach(var script in LocatorsCollection.ScriptLocators.OfType<ScriptLocator>().OrderBy(s=>s.Name,StringComparer.OrdinalIgnoreCase))
                yield return new(script.Id,script.Name);
            // If the stored id no longer matches any script locator, a placeholder keeps it
            // selectable instead of leaving the combo box without a matching item.
            if(Settings.CandidateTypesScriptLocatorId!=Guid.Empty && !LocatorsCollection.ScriptLocators.OfType<ScriptLocator>().Any(s=>s.Id==Settings.CandidateTypesScriptLocatorId))
                yield return new(Settings.CandidateTypesScriptLocatorId,"(Missing script locator - select another)");
        }
    }
    public string ModelVersion
    {
        get => Settings.ModelVersion;
        // A null or whitespace value is ignored, so the stored version stays as it was.
        set { if (!string.IsNullOrWhiteSpace(value)) { Settings.ModelVersion = value; Changed(nameof(ModelVersion)); } }
    }
    /// <summary>
    /// Set only by RefreshModelVersions: either the version count or the message of the exception
    /// raised while reading the folder.
    /// </summary>
    public string ModelVersionsStatus { get; private set; }
    /// <summary>
    /// Replaced as a whole list by RefreshModelVersions and never changed in place.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> ModelVersions { get; private set; } = Array.Empty<KeyValuePair<string, string>>();
    public string GoldenSetPath
    {
        get => Settings.GoldenSetPath;
        set { Settings.GoldenSetPath = value; Changed(nameof(GoldenSetPath)); }
    }
    public string GoldenSetTypeFilterRegex
    {
        get => Settings.GoldenSetTypeFilterRegex;
        // This setter uses OnPropertyChanged rather than Changed, so it does not re-evaluate the
        // export or split commands.
        set { Settings.GoldenSetTypeFilterRegex = value; OnPropertyChanged(nameof(GoldenSetTypeFilterRegex)); }
    }
    public string ImportRole
    {
        get => Settings.ImportRole;
        set { Settings.ImportRole = value; Changed(nameof(ImportRole)); }
    }
    public string SearchablePages
    {
        get => Settings.Region.SearchablePages;
        // The page selection is stored on the locator's Region, not directly on the locator.
        set { Settings.Region.SearchablePages = value; Changed(nameof(SearchablePages)); }
    }
    public LocatorOcrTypes LocatorOcrType
    {
        get => Settings.LocatorOcrType;
        // The equality guard skips notifications when the value is unchanged. ShowRecogSettings
        // depends on this value, so its notification is raised here too.
        set { if (Settings.LocatorOcrType == value) return; Settings.LocatorOcrType = value; Changed(nameof(LocatorOcrType)); OnPropertyChanged(nameof(ShowRecogSettings)); }
    }
    /// <summary>
    /// OCR settings only matter when the locator may run recognition, so the selector is shown for
    /// every mode except ExistingTextOnly.
    /// </summary>
    public bool ShowRecogSettings => LocatorOcrType != LocatorOcrTypes.ExistingTextOnly;
    public bool EnableAutomaticAcceptance
    {
        get => Settings.EnableAutomaticAcceptance;
        // Like the type filter, this setter does not invalidate the export or split commands.
        set { Settings.EnableAutomaticAcceptance = value; OnPropertyChanged(nameof(EnableAutomaticAcceptance)); }
    }public PredictionMethod PredictionMethod
    {
        get => Settings.PredictionMethod;
        set { Settings.PredictionMethod = value; Changed(nameof(PredictionMethod)); }
    }
    public WorkProcessRecognitionMode WorkProcessRecognitionMode
    {
        get => Settings.WorkProcessRecognitionMode;
        set { Settings.WorkProcessRecognitionMode = value; Changed(nameof(WorkProcessRecognitionMode)); }
    }public Guid SecondaryLocatorId
    {
        get => Settings.SecondaryLocatorId;
        // IsCrossmatchEnabled is derived from this id, so its notification is raised alongside it.
        set { Settings.SecondaryLocatorId = value; Changed(nameof(SecondaryLocatorId)); OnPropertyChanged(nameof(IsCrossmatchEnabled)); }
    }
    public bool IsCrossmatchEnabled => SecondaryLocatorId != Guid.Empty;
    public string CrossmatchMappingPath
    {
        get => Settings.CrossmatchMappingPath;
        set { Settings.CrossmatchMappingPath = value; Changed(nameof(CrossmatchMappingPath)); OnPropertyChanged(nameof(CrossmatchMappingStatus)); }
    }
    /// <summary>
    /// Shows the embedded-mapping message only when no explicit path is set and an embedded mapping
    /// is present; otherwise it shows the general description.
    /// </summary>
    public string CrossmatchMappingStatus => string.IsNullOrWhiteSpace(CrossmatchMappingPath) && !string.IsNullOrWhiteSpace(Settings.EmbeddedCrossmatchMapping)
        ? "Using the mapping embedded during copy/paste. Browse to replace it."
        : "Explicit process and work-process key links between the two catalogs.";
    public CrossmatchMode CrossmatchMode
    {
        get => Settings.CrossmatchMode;
        set { Settings.CrossmatchMode = value; Changed(nameof(CrossmatchMode)); }
    }
    /// <summary>
    /// Value and label pairs for the prediction method combo box; Hybrid adds catalog matching to
    /// the SVM.
    /// </summary>
    public IReadOnlyList<KeyValuePair<PredictionMethod, string>> PredictionMethods { get; } = new[] {
        new KeyValuePair<PredictionMethod,string>(PredictionMethod.Svm,"SVM only"),new KeyValuePair<PredictionMethod,string>(PredictionMethod.Hybrid,"SVM + catalog matching")
    };
    public IReadOnlyList<KeyValuePair<WorkProcessRecognitionMode, string>> WorkProcessRecognitionModes { get; } = new[] {
        new KeyValuePair<WorkProcessRecognitionMode,string>(WorkProcessRecognitionMode.Off,"Off"),new KeyValuePair<WorkProcessRecognitionMode,string>(WorkProcessRecognitionMode.Catalog,"Catalog (suggestions only)"),new KeyValuePair<WorkProcessRecognitionMode,string>(WorkProcessRecognitionMode.RankedCatalog,"Ranked catalog (suggestions only)")
    };
    public IReadOnlyList<KeyValuePair<CrossmatchMode, string>> CrossmatchModes { get; } = new[] {
        new KeyValuePair<CrossmatchMode,string>(CrossmatchMode.PrimaryOnly,"Keep primary prediction"),
        new KeyValuePair<CrossmatchMode,string>(CrossmatchMode.JointTopThree,"Joint top 3")
    };
    /// <summary>
    /// Candidates for the crossmatch partner, with an empty-Guid entry meaning no partner.
    /// </summary>
    public IEnumerable<KeyValuePair<Guid,string>> SecondaryLocators
    {
        get
        {
            yield return new(Guid.Empty,"(None - use this model independently)");
            // Excludes this locator itself and any model that already has a secondary locator of
            // its own, so only unpaired models are offered as partners.
            foreach(var model in LocatorsCollection.AllItems.OfType<SelectionListModelLocator>().Where(l=>l.Id!=Settings.Id && l.SecondaryLocatorId==Guid.Empty).OrderBy(l=>l.Name,StringComparer.OrdinalIgnoreCase))
                yield return new(model.Id,model.Name);
            // When the stored id is set but no longer resolves to a locator, it is kept as a
            // placeholder entry.
            if(IsCrossmatchEnabled && Settings.SecondaryLocator==null)yield return new(SecondaryLocatorId,"(Missing secondary locator)");
        }
    }
    /// <summary>
    /// This command is built anew on every read and is not held in a field, so RefreshCommands does
    /// not invalidate it.
    /// </summary>
    public DelegateCommand BrowseCrossmatchMappingCommand => new(_ => BrowseFile("Crossmatch mapping JSON|*.json", v => CrossmatchMappingPath = v), _ => !IsBusy);
    public Guid ClassifierLocatorId
    {
        get => Settings.ClassifierLocatorId;
        // Fusion commands require a linked classifier, so their CanExecute is re-evaluated
        // whenever the link changes.
        set { Settings.ClassifierLocatorId = value; Changed(nameof(ClassifierLocatorId)); OnPropertyChanged(nameof(IsClassifierLinked)); RefreshFusionCommands(); }
    }
    public bool IsClassifierLinked => ClassifierLocatorId != Guid.Empty;
    public IEnumerable<KeyValuePair<Guid, string>> ClassifierLocators
    {
        get
        {
            yield return new(Guid.Empty, "(None - use this model independently)");
            // Every ONNX classifier locator in the collection is offered, sorted by name
            // regardless of case.
            foreach (var classifier in LocatorsCollection.AllItems.OfType<OnnxClassifierLocator>().OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase))
                yield return new(classifier.Id, classifier.Name);
            if (IsClassifierLinked && Settings.ClassifierLocator == null)
                yield return new(ClassifierLocatorId, "(Missing classifier locator)");
        }
    }
    /// <summary>
    /// Test results from the last EvaluateFiles run that carry a fusion result. They are the
    /// population FusionOperation calibrates or validates.
    /// </summary>
    private readonly List<SelectionListModelTestResult> fusionEvaluationRows = new();
    /// <summary>
    /// Classifier votes from the last EvaluateFiles run. They stay null when no classifier is
    /// linked. EnsureIndependentBertEvaluation reads their TrainingStateJson.
    /// </summary>
    private OnnxClassifierVotes fusionClassifierVotes;
    /// <summary>
    /// Hashes and group ids of documents used by the SelectionList model. The groups, and the
    /// calibration hashes, are only read from the manifest on a formal run.
    /// </summary>
    private string[] fusionTrainingHashes = Array.Empty<string>(), fusionTrainingGroups = Array.Empty<string>();
    /// <summary>
    /// Created lazily on first read so that RefreshFusionCommands can invalidate the same instances
    /// the view is bound to.
    /// </summary>
    private DelegateCommand calibrateFusionCommand, validateFusionCommand, activateFusionCommand, activateFusionSuggestionsCommand, rollbackFusionCommand;
    public DelegateCommand CalibrateFusionCommand => calibrateFusionCommand ??= new(async _ => await FusionOperation("calibrate"), _ => !IsBusy && IsClassifierLinked);
    public DelegateCommand ValidateFusionCommand => validateFusionCommand ??= new(async _ => await FusionOperation("validate"), _ => !IsBusy && IsClassifierLinked);
    public DelegateCommand ActivateFusionCommand => activateFusionCommand ??= new(async _ => await FusionOperation("activate"), _ => !IsBusy && IsClassifierLinked);
    public DelegateCommand ActivateFusionSuggestionsCommand => activateFusionSuggestionsCommand ??= new(async _ => await FusionOperation("activate-suggestions"), _ => !IsBusy && IsClassifierLinked);
    public DelegateCommand RollbackFusionCommand => rollbackFusionCommand ??= new(async _ => await FusionOperation("rollback"), _ => !IsBusy && IsClassifierLinked);
    private void RefreshFusionCommands() { calibrateFusionCommand?.InvalidateCanExecute(); validateFusionCommand?.InvalidateCanExecute(); activateFusionCommand?.InvalidateCanExecute(); rollbackFusionCommand?.InvalidateCanExecute(); activateFusionSuggestionsCommand?.InvalidateCanExecute(); }
    /// <summary>
    /// Dispatches on the command string. Activate-suggestions, activate and rollback only switch
    /// the stored fusion policy. Calibrate and validate first run a formal evaluation, then check
    /// that the documents are independent of both models' training data.
    /// </summary>
    private async Task FusionOperation(string command)
    {
        if (IsBusy) return;
        // The selection is captured on the UI thread before the background work starts, so the run
        // uses a fixed document list.
        var input = InputDocuments();
        await RunOperation(token =>
        {
            var folder = Settings.ResolvePath(ModelRoot);
            // The binding is captured once and compared again after evaluation, so a change of
            // model or text preparation during the run is detected.
            var pair = Settings.CurrentClassifierBinding();
            if (command == "activate-suggestions")
            {
                BertFusionCalibration.ActivateSuggestions(folder, pair);
                EvaluationSummary = "The combination with confirmed development improvement is active for suggestions only. Automatic acceptance remains disabled for this policy.";
                return;
            }
            if (command == "activate")
            {
                BertFusionCalibration.Activate(folder, pair);
                EvaluationSummary = "The certified combination is active. Both standalone models retain their own versions and settings.";
                return;
            }
            if (command == "rollback")
            {
                BertFusionCalibration.Rollback(folder, pair);
                EvaluationSummary = "The previous fusion policy for this model pair is active.";
                return;
            }
            // Candidate-type scripts narrow the candidates, which would bias the population used
            // for certification.
            if (Settings.CandidateTypesScriptLocatorId != Guid.Empty)
                throw new InvalidOperationException("Combination certification requires an unfiltered candidate population. Candidate-script results remain review-only.");
            // Runs with formal set, so manifest calibration hashes and groups are merged, Results
            // is not filled per document, and the golden-set type filter applies.
            EvaluateFiles(input.Files, input.Root, true, new ConsoleProgress<ProgressMessage>(SendMessage), token, true);
            // Rejects an empty run and any evaluated document that lacks a golden label or a
            // fusion result.
            if (fusionEvaluationRows.Count == 0 || fusionEvaluationRows.Any(r => !r.IsLabelled || r.Actual.Fusion == null)) throw new InvalidDataException("Select independent documents with a golden label for every selected document.");
            // Every row and the current binding must still carry the pair id captured at the
            // start.
            if (fusionEvaluationRows.Any(r => r.Actual.Fusion.Binding.PairId != pair.PairId) || Settings.CurrentClassifierBinding().PairId != pair.PairId) throw new InvalidDataException("A model or its text preparation changed during evaluation. Run again with fixed model versions.");
            // The expected label is mapped to the classifier's own label casing. For example, an
            // expected "invoice" becomes "Invoice" when the pair lists "Invoice". When no label
            // matches, the raw expected value is used.
            var observations = fusionEvaluationRows.Select(r => new FusionObservation(r.Actual.Fusion.DocumentFingerprint, r.Actual.Fusion.BertTextHash, r.Golden.GroupId, pair.Labels.FirstOrDefault(l => l.Equals(r.Expected, StringComparison.OrdinalIgnoreCase)) ?? r.Expected, r.Actual.Fusion.Evidence)).ToArray();
            EnsureIndependentBertEvaluation(observations);
            // Rejects documents whose id was in the SelectionList training or calibration hashes,
            // or whose group was in its training or calibration groups.
            if (observations.Any(r => fusionTrainingHashes.Contains(r.Id) || (!string.IsNullOrWhiteSpace(r.GroupId) && fusionTrainingGroups.Contains(r.GroupId)))) throw new InvalidDataException("Selected documents were used to train the SelectionList model.");
            // The last cancellation point before any calibration or validation file is written.
            token.ThrowIfCancellationRequested();
            if (command == "calibrate")
            {
                BertFusionCalibration.SaveCalibration(folder, pair, observations);
                // The candidate policy written by SaveCalibration is read back from candidate.json
                // in the pair's policy folder to build the summary.
                var candidate = ModelJson.Read<BertFusionPolicy>(Path.Combine(BertFusionPolicy.Folder(folder, pair.PairId), "candidate.json"));
                var evidence = candidate.DevelopmentEvidence;
                EvaluationSummary = evidence.Approved
                    ? $"Development improvement confirmed: {evidence.Selection.Improved} improved, {evidence.Selection.Worsened} worsened; BERT weight={candidate.Binding.Recipe.BertWeight:P0}. Activate calibrated suggestions to use it for review. Automatic acceptance still requires a fresh independent test and certification."
                    : "No confirmed development improvement (" + evidence.Reason + "). The base ranking is retained. No standalone model was trained or changed.";
            }
            else
            {
                // Reached for "validate": every other command string returns earlier or takes the
                // calibrate branch.
                var report = BertFusionCalibration.SaveValidation(folder, pair, observations);
                EvaluationSummary = $"Fusion validation: {report.Accepted}/{report.IndependentObservations} independent observations accepted; {report.Errors} errors; error upper bound {report.ErrorUpperBound:P2}; certified={report.Certified}. " + $"Base correct={report.BaseCorrect}; BERT correct={report.BertCorrect}; combined correct={report.CombinedCorrect}; " + $"improved={report.Improved}; worsened={report.Worsened}. Activation remains manual.";
            }
            // A formal run does not add rows to the grid, so the grid is replaced here with the
            // fusion rows on the UI thread.
            Application.Current.Dispatcher.Invoke(() => { Results.Clear(); foreach (var r in fusionEvaluationRows) Results.Add(r); });
        }, "Evaluating classifier combination ...", v => EvaluationSummary = v);
    }
    /// <summary>
    /// Requires the classifier's training state to list applied document ids. Rejects evaluation
    /// rows whose BERT text hash is among them, and rows whose group id belongs to a training
    /// document recorded in the classifier's import metadata.
    /// </summary>
    private void EnsureIndependentBertEvaluation(IReadOnlyList<FusionObservation> rows)
    {
        if (string.IsNullOrWhiteSpace(fusionClassifierVotes.TrainingStateJson)) throw new InvalidDataException("This BERT model has no verifiable training-document history. Its predictions can be observed, but this workflow cannot calibrate or certify its contribution to the combination.");
        // GetProperty throws if "appliedDocumentIds" is absent, which ends the operation with that
        // exception's message.
        using var state = JsonDocument.Parse(fusionClassifierVotes.TrainingStateJson);
        var used = state.RootElement.GetProperty("appliedDocumentIds").EnumerateArray().Select(v => v.GetString()).ToHashSet(StringComparer.Ordinal);
        if (rows.Any(r => used.Contains(r.BertTextHash))) throw new InvalidDataException("Selected documents were already used by ClassBuilder. Choose an independent set outside both training datasets.");
        // Without an incoming folder there is no import metadata, so only the hash check applies.
        var incoming = Path.Combine(Settings.ClassifierLocator.ResolvedModelFolder, "data", "incoming");
        if (!Directory.Exists(incoming)) return;
        // Reads every designer-import.json below the incoming folder. It keeps the group ids of
        // entries whose hash appears in the applied ids; a file that deserializes to null adds
        // nothing.
        var groups = Directory.EnumerateFiles(incoming, "designer-import.json", SearchOption.AllDirectories).SelectMany(file => JsonSerializer.Deserialize<ClassifierImportMetadata[]>(File.ReadAllText(file), BuilderWorkspace.Json) ?? Array.Empty<ClassifierImportMetadata>()).Where(m => used.Contains(m.Hash) && !string.IsNullOrWhiteSpace(m.GroupId)).Select(m => m.GroupId).ToHashSet(StringComparer.Ordinal);
        if (rows.Any(r => !string.IsNullOrWhiteSpace(r.GroupId) && groups.Contains(r.GroupId))) throw new InvalidDataException("An evaluation dossier/group already occurs in ClassBuilder's training data.");
    }
    /// <summary>
    /// Throws InvalidCastException if the base locator is not a SelectionListModelLocator.
    /// </summary>
    public SelectionListModelLocator Settings => (SelectionListModelLocator)Locator;
    public ProfileStringSelectViewModel RecognitionSettingsVm { get; }
    public string[] ImportRoles => DatasetStore.Roles;
    private string summary;
    /// <summary>
    /// Also notifies ImportSummaryVisibility, which hides the summary panel while the text is
    /// empty.
    /// </summary>
    public string Summary { get => summary; private set { summary = value; OnPropertyChanged(nameof(Summary)); OnPropertyChanged(nameof(ImportSummaryVisibility)); } }
    public Visibility ImportSummaryVisibility => !string.IsNullOrEmpty(Summary) ? Visibility.Visible : Visibility.Collapsed;
    private string evaluationSummary;
    public string EvaluationSummary { get => evaluationSummary; private set { evaluationSummary = value; OnPropertyChanged(nameof(EvaluationSummary)); } }
    private SelectionListModelDiagnostics diagnosticsRun;
    private DelegateCommand diagnosticsCommand;
    private string diagnosticsStatus;
    public string DiagnosticsStatus { get => diagnosticsStatus; private set { diagnosticsStatus = value; OnPropertyChanged(nameof(DiagnosticsStatus)); } }
    /// <summary>
    /// Exports the diagnostics collected by the last EvaluateFiles run. CanExecute requires at
    /// least one collected document. The run is captured before the save dialog opens, so a later
    /// test run does not swap it mid-export.
    /// </summary>
    public DelegateCommand ExportDiagnosticsCommand => diagnosticsCommand ??= new(async _ =>
    {
        var run = diagnosticsRun;
        // The default file name carries a local timestamp so that repeated exports do not collide.
        var browser = new BrowseHandler { DefaultExtension = "zip", DefaultFilter = "Diagnostics ZIP|*.zip", DefaultFileName = "selectionlist-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip" };
        if (!browser.SaveFileDialog()) return;
        DiagnosticsStatus = "Exporting diagnostics ...";
        // The success text replaces the progress text only when RunOperation reports completion.
        // On failure, the error message is left in the status instead.
        if (await RunOperation(token => run.WriteZip(browser.SelectedLocation, SelectionListModelDiagnostics.LoadLocalKey(), token), "Exporting diagnostics ...", v => DiagnosticsStatus = v))
            DiagnosticsStatus = $"Diagnostics exported: {run.Count} documents. The ZIP contains no document text, filenames or paths. You can share this ZIP for analysis.";
    }, _ => !IsBusy && diagnosticsRun?.Count > 0);
    /// <summary>
    /// The callback runs only when the dialog is confirmed; cancelling leaves the bound value
    /// unchanged.
    /// </summary>
    private static void BrowseFolder(Action<string> apply) { var browser = new BrowseHandler(); if (browser.FolderBrowserDialog()) apply(browser.SelectedLocation); }
    private static void BrowseFile(string filter, Action<string> apply) { var browser = new BrowseHandler { DefaultFilter = filter }; if (browser.OpenFileDialog()) apply(browser.SelectedLocation); }
    private DelegateCommand exportCommand;
    /// <summary>
    /// Clears the test summary so that only the export's output is visible while it validates and
    /// publishes.
    /// </summary>
    public DelegateCommand ExportImportCommand => exportCommand ??= new(async _ => { EvaluationSummary = string.Empty; Summary = "Checking and exporting selected documents ..."; await RunOperation(ExportImport, "Checking and exporting selected documents ...", v => Summary = v); }, _ => !IsBusy);
    public DelegateCommand BrowseModelCommand => new(_ => BrowseFolder(v => ModelRoot = v), _ => !IsBusy);
    public DelegateCommand BrowseGoldenCommand => new(_ => BrowseFile("CSV|*.csv", v => GoldenSetPath = v), _ => !IsBusy);
    /// <summary>
    /// Percentage of the golden set put into the training part, passed unchanged to
    /// SelectionListGoldenSplit.Create.
    /// </summary>
    private int splitTrainingPercent = 80;
    public int SplitTrainingPercent { get => splitTrainingPercent; set { splitTrainingPercent = value; OnPropertyChanged(nameof(SplitTrainingPercent)); } }
    /// <summary>
    /// When set, the split also reads the text of the selected test documents and passes a document
    /// reader to the split.
    /// </summary>
    private bool splitCheckText;
    public bool SplitCheckText { get => splitCheckText; set { splitCheckText = value; OnPropertyChanged(nameof(SplitCheckText)); } }
    /// <summary>
    /// Folder of the last completed split. It stays null until then, and the "use split" commands
    /// are disabled while it is null.
    /// </summary>
    private string splitOutput;
    public Visibility SplitOutputVisibility => splitOutput != null ? Visibility.Visible : Visibility.Collapsed;
    private DelegateCommand splitCommand;
    public DelegateCommand SplitGoldenSetCommand => splitCommand ??= new(async _ =>
    {
        var browser = new BrowseHandler();
        if (!browser.FolderBrowserDialog()) return;
        // Settings are copied into locals on the UI thread, so edits made while the split runs do
        // not affect it.
        var csv = GoldenSetPath;
        var input = SplitCheckText ? InputDocuments() : (Files: new List<string>(), Root: string.Empty);
        var percentage = SplitTrainingPercent;
        var checkText = SplitCheckText;
        // A timestamp plus the first 8 hex digits of a new Guid gives each split its own new
        // folder.
        var destination = Path.Combine(browser.SelectedLocation, "goldenset-split-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
        Summary = "Splitting the complete golden set CSV ...";
        SelectionListGoldenSplit.Plan plan = null;
        var completed = await RunOperation(token =>
        {
            var count = 0;
            // The reader reports progress per document; count is only touched inside this
            // background operation.
            var catalog = checkText ? SelectionListGoldenSplit.DocumentReader(input.Files, input.Root, p =>
            {
                progWindow?.UpdateProgress("Checking document text: " + Path.GetFileName(p), ++count, input.Files.Count);
                return ModelCatalogMatcher.Text(ReadPages(p, token));
            }) : null;
            var resolvedCsv = Settings.ResolvePath(csv);
            // The import catalog is passed only when the CSV uses named labels; otherwise null is
            // passed.
            plan = SelectionListGoldenSplit.Create(resolvedCsv, percentage, token, catalog, SelectionListGoldenSet.UsesNamedLabels(resolvedCsv) ? Settings.LoadImportCatalog().Catalog : null);
            plan.Write(destination, token);
        }, "Splitting golden set ...", v => Summary = v);
        // A failed or cancelled split leaves splitOutput pointing to the previous result, if any.
        if (!completed) return;
        splitOutput = destination;
        OnPropertyChanged(nameof(SplitOutputVisibility));
        // splitOutput is now set, so the "use split" commands are re-evaluated.
        RefreshCommands();
        Summary = "CSV files and report created in:\n" + destination + "\n\n" + plan.Summary;
    }, _ => !IsBusy && !string.IsNullOrWhiteSpace(GoldenSetPath));
    private DelegateCommand useSplitTrainingCommand, useSplitTestCommand;
    public DelegateCommand UseSplitTrainingCommand => useSplitTrainingCommand ??= new(_ => UseSplit("training"), _ => !IsBusy && splitOutput != null);
    public DelegateCommand UseSplitTestCommand => useSplitTestCommand ??= new(_ => UseSplit("test"), _ => !IsBusy && splitOutput != null);
    /// <summary>
    /// For example, role "test" sets GoldenSetPath to &lt;split folder&gt;\GoldenSet.test.csv and
    /// ImportRole to "test", ready for the next export.
    /// </summary>
    private void UseSplit(string role) { GoldenSetPath = Path.Combine(splitOutput, "GoldenSet." + role + ".csv"); ImportRole = role; }
    /// <summary>
    /// Raises the property change and re-evaluates the export and split commands, whose CanExecute
    /// depends on these settings.
    /// </summary>
    private void Changed(string property) { OnPropertyChanged(property); exportCommand?.InvalidateCanExecute(); splitCommand?.InvalidateCanExecute(); }
    /// <summary>
    /// Re-evaluates every cached command and IsIdle. It is called on both sides of RunOperation so
    /// bound buttons follow IsBusy.
    /// </summary>
    private void RefreshCommands() { RefreshFusionCommands(); newAfterClassify?.InvalidateCanExecute(); editAfterClassify?.InvalidateCanExecute(); OnPropertyChanged(nameof(IsIdle)); exportCommand?.InvalidateCanExecute(); diagnosticsCommand?.InvalidateCanExecute(); splitCommand?.InvalidateCanExecute(); useSplitTrainingCommand?.InvalidateCanExecute(); useSplitTestCommand?.InvalidateCanExecute(); }
    /// <summary>
    /// Returns true only when the work finished. It returns false, without running anything, if an
    /// operation is already busy, and also on cancellation or any exception. In each of those
    /// failure cases the message goes to reportError.
    /// </summary>
    private async Task<bool> RunOperation(Action<CancellationToken> work, string title, Action<string> reportError)
    {
        if (IsBusy) return false;
        IsBusy = true;
        cts = new CancellationTokenSource();
        RefreshCommands();
        // Cancel is routed to the current source. The null-conditional matters because the field
        // is cleared in finally.
        ActionCancel = () => cts?.Cancel();
        try
        {
            // The progress window is opened before the background task, and work items update it
            // through progWindow.
            InitializeProgressWindow(false, title);
            await Task.Run(() => work(cts.Token));
            return true;
        }
        catch (OperationCanceledException)
        {
            // On cancellation only the status text is set; the finally block closes the progress
            // window.
            reportError("Cancelled. Completed test results remain available; no incomplete import or split was published.");
            return false;
        }
        catch (Exception ex)
        {
            // The progress window is closed before the error popup so that it does not cover the
            // popup. The second close in finally does nothing, because progWindow is then null.
            CloseProgressWindow();
            reportError(ex.Message);
            MessageHandler.SendPopupError(Resources.Message_Error_ProcessingFile_Title, ex.Message);
            return false;
        }
        finally
        {
            CloseProgressWindow();
            // The source is disposed and cleared, so ActionCancel does nothing after the run.
            cts.Dispose();
            cts = null;
            IsBusy = false;
            RefreshCommands();
        }
    }
    /// <summary>
    /// Closes the window on its own dispatcher and clears the field, so repeated calls are
    /// harmless.
    /// </summary>
    private void CloseProgressWindow() { progWindow?.Dispatcher.Invoke(progWindow.Close); progWindow = null; }
    /// <summary>
    /// Reads the shared selection on the UI thread and returns full paths made unique and sorted
    /// without regard to case, so the same selection always yields the same list and the same
    /// import identity.
    /// </summary>
    private (List<string> Files, string Root) InputDocuments() => Application.Current.Dispatcher.Invoke(() => (TestDocumentsViewModel.Instance.Documents.Where(d => d.IsSelected).Select(d => Path.GetFullPath(d.FullName)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList(), TestDocumentsViewModel.Instance.DocumentsFolder));
    /// <summary>
    /// Loads catalog.json from the resolved model root. Throws with guidance when the root is unset
    /// or the file is missing.
    /// </summary>
    private SelectionListCatalogSnapshot LoadRootCatalog()
    {
        if (string.IsNullOrWhiteSpace(ModelRoot)) throw new InvalidOperationException("Select a model root first.");
        var path = Path.Combine(Settings.ResolvePath(ModelRoot), "catalog.json");
        if (!File.Exists(path)) throw new InvalidOperationException("The model root must contain catalog.json. Initialize the model in SelectionListBuilder first.");
        return SelectionListCatalogLoader.Load(path);
    }
    /// <summary>
    /// Hashes everything an import depends on: model root, document root, text profile, role,
    /// sorted file list, the golden CSV's content hash and the catalog hash. A change to any of
    /// them gives a different identity. Without an argument, it re-reads the current selection.
    /// </summary>
    private string ImportIdentity((List<string> Files, string Root)? selected = null)
    {
        var input = selected ?? InputDocuments();
        return ModelJson.Hash(string.Join("\n", ModelRoot, input.Root, Settings.TextProfile(false), ImportRole, string.Join("\n", input.Files), ModelJson.Hash(File.ReadAllBytes(Settings.ResolvePath(GoldenSetPath))), LoadRootCatalog().Sha256));
    }
    /// <summary>
    /// Reads and matches the selected documents, adds overlap errors against the existing dataset,
    /// writes the human-readable preview into Summary and returns the identity computed before
    /// reading.
    /// </summary>
    private SelectionListModelImportPreview PrepareImport(CancellationToken token, out string identity)
    {
        var input = InputDocuments();
        if (input.Files.Count == 0) throw new InvalidOperationException("Select documents in the shared Test documents set first.");
        var catalogSnapshot = LoadRootCatalog();
        identity = ImportIdentity(input);
        var catalog = SelectionListGoldenSet.LoadForModel(Settings.ResolvePath(GoldenSetPath), catalogSnapshot.Catalog);
        var completed = 0;
        // Text comes only from readPages, which loads stored OCR results per file and advances the
        // progress counter.
        var preview = SelectionListModelImport.Prepare(input.Files, input.Root, catalog, ImportRole, readText: null, ct: token, readPages: path =>
        {
            progWindow?.UpdateProgress("Reading " + Path.GetFileName(path), ++completed, input.Files.Count);
            return ReadPages(path, token);
        });
        var root = Settings.ResolvePath(ModelRoot);
        var existing = DatasetStore.ReadAll(root);
        foreach (var document in preview.Documents)
        {
            var fingerprint = DatasetStore.Fingerprint(document.Text);
            // The same text fingerprint already stored under another role or another label blocks
            // the export. The same role and label does not add an error here.
            if (existing.Any(r => r.Fingerprint == fingerprint && (r.Role != ImportRole || r.Label != document.Label))) preview.Errors.Add("Overlap with another dataset role or label: " + document.Source);
            // A group may only appear under one role, so one dossier cannot end up in both
            // training and test.
            if (!string.IsNullOrWhiteSpace(document.GroupId) && existing.Any(r => r.GroupId == document.GroupId && r.Role != ImportRole)) preview.Errors.Add("Document group already exists in another dataset role: " + document.GroupId);
        }
        // Settings or the selection may change while the documents are read, so the identity is
        // recomputed afterwards.
        if (identity != ImportIdentity()) throw new InvalidOperationException("Settings or selected documents changed during validation. Start the export again.");
        var lines = new List<string> { $"{preview.Documents.Count} matched, readable documents for {ImportRole}. Blocking errors: {preview.Errors.Count}; skipped: {preview.Skipped.Count}." };
        if (preview.Errors.Count > 0) { lines.Add("Resolve these errors and export again:"); lines.AddRange(preview.Errors.Select(error => "- " + error)); }
        if (preview.Counts.Count > 0) { lines.Add("\nDocuments per label:"); lines.AddRange(preview.Counts.OrderBy(p => p.Key).Select(p => p.Key + ": " + p.Value)); }
        if (preview.Skipped.Count > 0) { lines.Add("\nSkipped documents (do not block export):"); lines.AddRange(preview.Skipped.Select(skipped => "- " + skipped)); }
        Summary = string.Join("\n", lines);
        return preview;
    }
    private void ExportImport(CancellationToken token)
    {
        var preview = PrepareImport(token, out var identity);
        // Nothing is published; the reason is put in front of the preview text already in Summary.
        if (!preview.CanImport)
        {
            Summary = (preview.Errors.Count > 0 ? $"Nothing exported. Export blocked by {preview.Errors.Count} validation error(s).\n" : "Nothing exported. No readable documents matched usable golden labels.\n") + Summary;
            return;
        }
        token.ThrowIfCancellationRequested();
        // Checked again after the preview, because the user can keep editing while the background
        // work runs.
        if (identity != ImportIdentity()) throw new InvalidOperationException("Settings or selected documents changed during validation. Start the export again.");
        var catalogSnapshot = LoadRootCatalog();
        var root = Settings.ResolvePath(ModelRoot);
        // The catalog bytes are read once and checked against the loaded hash, so the bytes handed
        // to the store are the same bytes that were validated.
        var snapshot = File.ReadAllBytes(catalogSnapshot.Path);
        if (ModelJson.Hash(snapshot) != catalogSnapshot.Sha256) throw new InvalidOperationException("The catalog changed during export. Start the export again.");
        // Publishes the previewed documents with the catalog snapshot and text profile. The counts
        // returned are shown in front of the preview.
        var result = DatasetStore.ImportFromLocator(root, snapshot, Settings.TextProfile(false), ImportRole, preview.Documents, token);
        Summary = $"{result.Imported} documents published for {ImportRole}; {result.Duplicates} duplicates skipped.\n" + Summary;
    }
    /// <summary>
    /// Lists "active" and the versions under models/versions of the model root, newest name
    /// first; the chosen version is kept in the list also when the root no longer has it.
    /// </summary>
    public void RefreshModelVersions()
    {
        // "active" is always the first entry, whether the folder can be read or not.
        var versions = new List<KeyValuePair<string, string>> { new("active", "active") };
        try
        {
            // Any exception from resolving the root or listing folders is caught, and its message
            // becomes the status.
            var folder = Path.Combine(BuilderPaths.RequiredRoot(Settings.ResolvePath(ModelRoot)), "models", "versions");
            if (Directory.Exists(folder))
                versions.AddRange(Directory.GetDirectories(folder).Select(Path.GetFileName).OrderByDescending(v => v, StringComparer.Ordinal).Select(v => new KeyValuePair<string, string>(v, v)));
            // The count excludes the "active" entry.
            ModelVersionsStatus = $"{versions.Count - 1} model version(s)";
        }
        catch (Exception e)
        {
            ModelVersionsStatus = e.Message;
        }
        // A stored version not found on disk is kept, marked "(missing)", so the selection stays
        // visible.
        if (!string.IsNullOrWhiteSpace(ModelVersion) && versions.All(v => v.Key != ModelVersion)) versions.Add(new(ModelVersion, ModelVersion + " (missing)"));
        ModelVersions = versions;
        // Uses Changed, which also re-evaluates the export and split commands.
        Changed(nameof(ModelVersions));
        Changed(nameof(ModelVersionsStatus));
    }
    /// <summary>
    /// Builds a transient document for one file, attaches its stored OCR results to the first media
    /// and lets the locator extract the per-page text.
    /// </summary>
    private IReadOnlyDictionary<int, string> ReadPages(string path, CancellationToken token)
    {
        WorkflowDocument document = new(Path.GetFileName(path), path);
        document.Media[0].OcrResults = OcrResultHandler.LoadOcrResults(path, true);
        return Settings.ReadPages(document, null, token);
    }
    /// <summary>
    /// The async void overrides only forward. Errors inside the work are caught by RunOperation;
    /// the selection check and its popup happen before it.
    /// </summary>
    protected override async void ProcessTestFile() => await TestAsync(false);
    protected override async void ProcessTestDocuments() => await TestAsync(true);
    private async Task TestAsync(bool multiple)
    {
        if (IsBusy) return;
        var input = InputDocuments();
        // Single-file mode tests TestFileName and ignores the selection, but still takes the
        // document root from it.
        var files = multiple ? input.Files : new List<string> { TestFileName };
        if (files.Count == 0) { MessageHandler.SendPopupError("Processing test", "No test documents selected"); return; }
        // Clears the previous run's grid, summary and diagnostics before anything runs, so stale
        // diagnostics cannot be exported.
        Results.Clear(); EvaluationSummary = string.Empty; diagnosticsRun = null; DiagnosticsStatus = string.Empty; IsTestMulti = multiple; OnPropertyChanged(nameof(ResultsFileVisibility));
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Locator validation errors are joined into one exception, so RunOperation reports them
        // like any other failure. The completion popup with elapsed seconds appears only on
        // success.
        if (await RunOperation(token => { var errors = Locator.Validate(); if (errors.Count > 0) throw new InvalidDataException(string.Join(Environment.NewLine, errors.Select(v => v.ErrString))); EvaluateFiles(files, input.Root, multiple, new ConsoleProgress<ProgressMessage>(SendMessage), token); }, "Executing selection list model locator ...", v => EvaluationSummary = v))
            MessageHandler.SendPopupMessage(Resources.Message_TestCompleted_Title, string.Format(Resources.Message_TestCompleted, stopwatch.ElapsedMilliseconds / 1000f) + " - " + EvaluationSummary);
    }
    /// <summary>
    /// Runs the model on the given files against one cached snapshot. It resets the shared fusion
    /// and diagnostics state, filters by golden set, computes classifier votes once for the batch,
    /// then executes each kept document. With formal set, it also verifies the manifest on disk and
    /// reports nothing to the grid.
    /// </summary>
    private void EvaluateFiles(List<string> files, string root, bool applyFilter, IProgress<ProgressMessage> progress, CancellationToken token, bool formal = false)
    {
        // The lease keeps the model snapshot fixed for the whole evaluation and is released when
        // the method ends.
        using var lease = ModelCache.Acquire(Settings.ModelFolder);
        var model = lease.Snapshot;
        fusionTrainingHashes = model.Manifest.TrainingHashes;
        fusionTrainingGroups = Array.Empty<string>();
        if (formal)
        {
            var manifestFile = Path.Combine(Settings.ModelFolder, "manifest.json");
            var manifestBytes = File.ReadAllBytes(manifestFile);
            // Checks that the manifest file on disk still matches the snapshot being evaluated
            // before its extra lists are trusted.
            if (ModelJson.Hash(manifestBytes) != model.ManifestHash) throw new IOException("SelectionList model changed during evaluation setup. Select a fixed version and try again.");
            using var manifestJson = JsonDocument.Parse(manifestBytes);
            // A property missing from the manifest yields an empty list.
            string[] Values(string name) => manifestJson.RootElement.TryGetProperty(name, out var value) ? value.EnumerateArray().Select(v => v.GetString()).ToArray() : Array.Empty<string>();
            fusionTrainingHashes = fusionTrainingHashes.Concat(Values("calibrationHashes")).Distinct().ToArray();
            fusionTrainingGroups = Values("trainingGroups").Concat(Values("calibrationGroups")).Distinct().ToArray();
        }
        fusionEvaluationRows.Clear();
        // Without a golden set path there is no golden data, so rows carry no expected labels.
        SelectionListGoldenSet golden = null;
        if (!string.IsNullOrWhiteSpace(GoldenSetPath))
        {
            var catalog = JsonSerializer.Deserialize<SelectionListCatalog>(model.CatalogBytes, ModelJson.Options);
            golden = SelectionListGoldenSet.LoadForModel(Settings.ResolvePath(GoldenSetPath), catalog);
        }
        // The type regex only applies when applyFilter is set. A single-file test passes false.
        var filter = new SelectionListTestFilter(golden, applyFilter ? GoldenSetTypeFilterRegex : null);
        // Counts how often each file name occurs in the input, ignoring case, to detect names that
        // need a relative path.
        var names = files.GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        string ComparablePath(string file) => !string.IsNullOrWhiteSpace(root) ? Path.GetRelativePath(root, file) : null;
        // A file whose name occurs more than once must match its golden row by RelativePath. For
        // example, two selected "a.pdf" files in different subfolders require each row's
        // RelativePath to equal the file's path relative to root, after slashes are normalised and
        // a leading slash is trimmed.
        var inputs = files.Select(file => { var relative = ComparablePath(file); var row = golden?.Find(Path.GetFileName(file), relative); if (row != null && names[Path.GetFileName(file)] > 1 && (string.IsNullOrWhiteSpace(row.RelativePath) || !string.Equals(row.RelativePath.Replace('\\', '/').TrimStart('/'), relative?.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Ambiguous filename; provide RelativePath in the golden set: " + Path.GetFileName(file)); return (File: file, Golden: row, Keep: filter.Includes(Path.GetFileName(file), relative)); }).Where(input => input.Keep).ToList();
        // A fresh diagnostics collector records the total and kept counts for this run.
        diagnosticsRun = new SelectionListModelDiagnostics(model, root, files.Count, inputs.Count, Settings.PredictionMethod, Settings.TextProfile(false));
        // Each kept file is loaded once with its OCR results, and the same document instance is
        // used for the batch, classifier votes and execution.
        var prepared = inputs.ToDictionary(input => input.File, input => { WorkflowDocument document = new(Path.GetFileName(input.File), input.File); document.Media[0].OcrResults = OcrResultHandler.LoadOcrResults(input.File, UseExistingRecogFiles); return document; });
        var batch = new Brateria.Enterprise.Core.Settings.BaseDocumentProcess
        {
            ConfigId = Common.Global.LoadedConfigId,
            Attachments = prepared.Values.ToList(),
            OriginalImportedFiles = prepared.Values.ToList(),
            CurrentAssignedDocumentTypes = prepared.Values.SelectMany(d => d.DocumentTypes).DistinctBy(t => t.Id).ToList(),
            Ct = token
        };
        // One classification session and one crossmatch run are shared across all documents of the
        // batch.
        var classSession = Settings.CreateClassificationSession(batch, progress, 0, token);
        using var crosscheck = Settings.CreateCrossmatchRun(model, batch, progress, 0, token);
        // Per-document predictions are prepared in advance only when a classifier is linked;
        // otherwise null is passed per document.
        var preparedPredictions = Settings.ClassifierLocatorId != Guid.Empty ? prepared.ToDictionary(p => p.Key, p => Settings.PrepareTestDocument(p.Value, model, progress, token, batch)) : null;
        OnnxClassifierVotes classifierVotes = null;
        if (Settings.ClassifierLocatorId != Guid.Empty)
            classifierVotes = Settings.ExecuteClassifierVotes(prepared.Values.ToList(), progress, token, null, 0, false, ".*", null, formal);
        fusionClassifierVotes = classifierVotes;
        for (var index = 0; index < inputs.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            var input = inputs[index];
            progWindow?.UpdateProgress(string.Format(Resources.LocatorView_ProcessingDocument, index + 1, inputs.Count, Path.GetFileName(input.File)), index + 1, inputs.Count);
            var document = prepared[input.File];
            var result = Settings.ExecutePreparedTestDocument(document, model, progress, token, classifierVotes, preparedPredictions?.GetValueOrDefault(input.File), input.Golden?.ExpectedProcessKey, input.Golden?.ExpectedWorkProcessKey, classSession, batch, crosscheck);
            // OCR results are stored back after execution, so later runs can reuse them.
            OcrResultHandler.StoreOcrResults(document);
            var testResult = new SelectionListModelTestResult(result, input.Golden);
            diagnosticsRun.Add(input.File, testResult);
            // Only results with a fusion part join the fusion population.
            if (result.Fusion != null) fusionEvaluationRows.Add(testResult);
            // Outside formal runs, each row appears in the grid as soon as it is ready.
            if (!formal) Application.Current.Dispatcher.Invoke(() => Results.Add(testResult));
        }
        diagnosticsRun.Complete();
        // The summary reports filtered versus selected counts only when the type filter is active.
        if (!formal) Application.Current.Dispatcher.Invoke(() => EvaluationSummary = (filter.IsEnabled ? $"Golden set type filter: {inputs.Count}/{files.Count} selected documents processed. " : "") + SelectionListModelTestResult.Summarize(Results.ToList()));
    }
    public string AfterClassifyScript
    {
        // A null script is shown as the "(None)" entry.
        get => Settings.AfterClassifyScript ?? "";
        // Also re-evaluates the edit command, which needs a script name.
        set { Settings.AfterClassifyScript = value; Changed(nameof(AfterClassifyScript)); editAfterClassify?.InvalidateCanExecute(); }
    }
    public IEnumerable<KeyValuePair<string,string>> AfterClassifyScripts
    {
        get
        {
            yield return new("", "(None)");
            // The current script is added when absent from the folder, so a missing script stays
            // selectable.
            var scripts = ScriptHandler.GetClassesFromFolder("SelectionListClassification") ?? new List<string>();
            if (!string.IsNullOrEmpty(AfterClassifyScript) && !scripts.Contains(AfterClassifyScript))
                scripts.Add(AfterClassifyScript);
            foreach (var script in scripts.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
                yield return new(script, script);
        }
    }
    private DelegateCommand newAfterClassify;
    /// <summary>
    /// Asks for a name, creates the script with the sample name, selects it and opens it in the
    /// editor. Available only in advanced mode while idle.
    /// </summary>
    public DelegateCommand NewAfterClassifyScriptCommand => newAfterClassify ??= new(_ =>
    {
        var dialog = new ScriptNameDialogViewModel("New after classify script", "");
        // The first application window owns the dialog.
        var view = new ScriptNameDialog { Owner = (ContentControl)Application.Current.Windows[0], DataContext = dialog };
        if (!view.ShowDialog().GetValueOrDefault()) return;
        // Called with the chosen name, the classification folder and the sample name before the
        // list is re-read.
        ScriptHandler.DocumentLoadNoReturn(dialog.ScriptName, "SelectionListClassification", "SampleSelectionListClassify");
        OnPropertyChanged(nameof(AfterClassifyScripts));
        AfterClassifyScript = dialog.ScriptName;
        EditAfterClassifyScript();
    }, _ => MainSettings.IsAdvancedMode && IsIdle);
    private DelegateCommand editAfterClassify;
    public DelegateCommand EditAfterClassifyScriptCommand => editAfterClassify ??= new(_ => EditAfterClassifyScript(),
        _ => MainSettings.IsAdvancedMode && IsIdle && !string.IsNullOrWhiteSpace(AfterClassifyScript));
    private void EditAfterClassifyScript()
    {
        // Opens the selected script from the classification folder with the test button hidden.
        var dialog = new ScriptEditorDialogViewModel(AfterClassifyScript, "SelectionListClassification", "SampleSelectionListClassify")
        {
            TestScriptVisibility = Visibility.Collapsed
        };
        var view = new ScriptDialog
        {
            Owner = (ContentControl)Application.Current.Windows[0],
            DataContext = dialog,
            WindowState = WindowState.Maximized
        };
        view.ShowDialog();
        // After the modal editor closes, the list is re-read and the selection is announced again,
        // so the view reflects the folder's current state.
        OnPropertyChanged(nameof(AfterClassifyScripts));
        Changed(nameof(AfterClassifyScript));
    }
}
