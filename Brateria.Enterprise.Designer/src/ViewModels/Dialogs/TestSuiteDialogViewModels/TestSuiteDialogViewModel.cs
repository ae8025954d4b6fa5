/*
 * Backs the test-suite editing dialog. It holds one TestSuiteDefinition in Settings, either loaded
 * from a file or built with defaults in the constructor, and exposes its parts as bindable
 * properties and option lists. The two mode flags decide whether the shared benchmark properties
 * read and write the classification benchmark definition or the BERT optimization definition, and
 * NotifyBenchmarkFields refreshes the bindings after a switch. Choosing a workflow resets the flow
 * defaults, and UpdateCollections then rebuilds the activity and field rows from that workflow.
 * Save and ValidateDataset copy the row choices back into Settings before they serialize or
 * validate it.
 */
namespace Brateria.Enterprise.Designer.ViewModels.Dialogs.TestSuiteDialogViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using Telerik.Windows.Controls;
    using Telerik.Windows.Data;
    using Microsoft.Win32;
    using Common.UI.Gui;
    using Core.Settings;
    using Common.Interfaces;
    using Common;
    using System.IO;
    using Activities.Extraction.Settings;
    using TestSuite;
    using MainViewModels;

    public class TestSuiteDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing field for DatasetAuditSummary, so that its private setter can raise a change
        /// notification.
        /// </summary>
        private string _datasetAuditSummary;
        /// <summary>
        /// Option strings for RuntimeVariant: "Both" maps to two variants, and any other entry is
        /// parsed as a BenchmarkRuntimeVariant name.
        /// </summary>
        public IReadOnlyList<string> RuntimeVariants { get; } =
            new[] { "LexicalOnly", "ConfiguredContentMatch", "Both" };
        /// <summary>
        /// Built from the enum's own names, so every entry round-trips through the Enum.Parse call
        /// in the ModelStart setter.
        /// </summary>
        public IReadOnlyList<string> ModelStarts { get; } = System.Enum.GetNames<Brateria.Enterprise.TestSuite.BenchmarkModelStart>();
        /// <summary>
        /// Option strings for SamplingScenario, where "Both" stands for Natural plus Balanced.
        /// </summary>
        public IReadOnlyList<string> SamplingScenarios { get; } =
            new[] { "Natural", "Balanced", "Both" };
        /// <summary>
        /// Built from the enum's names, so every entry parses back in the FeedbackPolicy setter.
        /// </summary>
        public IReadOnlyList<string> FeedbackPolicies { get; } = System.Enum.GetNames<Brateria.Enterprise.TestSuite.BenchmarkFeedbackPolicy>();
        /// <summary>
        /// Workflow names for the picker, refilled from ProfilesCollection on each
        /// UpdateCollections call.
        /// </summary>
        public RadObservableCollection<string> WorkflowsList { get; } = new();
        public RadObservableCollection<string> ActivityNames { get; } = new();
        /// <summary>
        /// Only the names of Classification activities, filled alongside ActivityNames.
        /// </summary>
        public RadObservableCollection<string> ClassificationActivityNames { get; } = new();
        public RadObservableCollection<string> DocReviewActivityNames { get; } = new();

        /// <summary>
        /// One row per distinct extraction field name across the chosen workflow's Extraction
        /// activities; Save keeps only rows that carry a setting.
        /// </summary>
        public RadObservableCollection<TestSuiteFieldViewModel> Fields { get; } = new();
        /// <summary>
        /// Test-relevant activities of the chosen workflow; name and id lookups for the flow
        /// selections go through this list, and its IsExcluded flags become
        /// Settings.Flow.ExcludedActivityIds.
        /// </summary>
        public RadObservableCollection<WorkflowStep> Activities { get; } = new();

        public TestSuiteDialogViewModel(string testSuiteFileName, bool isNew)
        {
            TestSuiteFileName = testSuiteFileName;
            try
            {
                // A new suite starts from the current test documents folder and writes its results
                // to "test-suite-results" under the process working directory; an existing suite
                // is read from its file.
                Settings = isNew
                    ? new TestSuiteDefinition
                    {
                        Source =
                        {
                            RootFolder = TestDocumentsViewModel.Instance.DocumentsFolder
                        },
                        OutputFolder = Path.Combine(Environment.CurrentDirectory, "test-suite-results")
                    }
                    : TestSuiteDefinitionSerializer.Load(testSuiteFileName);
                // Runs after Settings is assigned, because the rows are matched against
                // Settings.WorkflowId and the saved fields.
                UpdateCollections();
            }
            catch (Exception)
            {
                Common.UI.Gui.MessageHandler.SendPopupError(Designer.Properties.Resources.TestSuiteDialog_Error_Title,
                    string.Format(Designer.Properties.Resources.TestSuiteDialog_Error_CannotLoadFile, testSuiteFileName));
                // Any load failure falls back to a blank definition after the popup; the
                // collections are not rebuilt for this fallback.
                Settings = new TestSuiteDefinition();
            }
        }

        public string TestSuiteFileName { get; set; }

        public TestSuiteDefinition Settings { get; private set; }

        /// <summary>
        /// True maps to the Reuse cache policy and false to Refresh; the getter reports true only
        /// while the policy is Reuse.
        /// </summary>
        public bool UseExistingRecogFiles
        {
            get => Settings.Source.OcrCachePolicy == OcrCachePolicy.Reuse;
            set => Settings.Source.OcrCachePolicy = value
                ? OcrCachePolicy.Reuse
                : OcrCachePolicy.Refresh;
        }

        /// <summary>
        /// Despite its name, this edits the output folder, and BrowseOutputFolder fills it from a
        /// folder dialog.
        /// </summary>
        public string ResultsFileName
        {
            get => Settings.OutputFolder;
            set { Settings.OutputFolder = value; OnPropertyChanged(); }
        }

        public string SourceRoot
        {
            get => Settings.Source.RootFolder;
            set { Settings.Source.RootFolder = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Setting either mode flag to false puts the suite back in Flow mode, whatever mode was
        /// active before.
        /// </summary>
        public bool IsClassificationBenchmark
        {
            get => Settings.Mode == TestSuiteMode.ClassificationBenchmark;
            set
            {
                Settings.Mode = value
                    ? TestSuiteMode.ClassificationBenchmark
                    : TestSuiteMode.Flow;
                // Ensures the benchmark definition exists before the benchmark fields are read
                // through their bindings.
                Settings.Benchmark ??= new ClassificationBenchmarkDefinition();
                OnPropertyChanged();
                // The two flags share one Mode value, so the other flag is refreshed as well.
                OnPropertyChanged(nameof(IsBertOptimizationBenchmark));
                // Cycles, Seeds and the other shared fields now read from a different definition,
                // so their bindings are refreshed.
                NotifyBenchmarkFields();
            }
        }
        public bool IsBertOptimizationBenchmark
        {
            get => Settings.Mode == TestSuiteMode.BertOptimizationBenchmark;
            set
            {
                Settings.Mode = value
                    ? TestSuiteMode.BertOptimizationBenchmark
                    : TestSuiteMode.Flow;
                // Creates the BERT definition on first use, so the BERT-only properties have
                // something to bind to.
                Settings.BertOptimization ??= new();
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsClassificationBenchmark));
                NotifyBenchmarkFields();
            }
        }
        /// <summary>
        /// Reads and writes the BERT definition in BERT mode; in every other mode, Flow included,
        /// it goes to the classification benchmark, which is created on demand.
        /// </summary>
        public int Cycles
        {
            get => IsBertOptimizationBenchmark ? BertOptimization.Cycles : Benchmark.Cycles;
            set
            {
                if (IsBertOptimizationBenchmark)
                    BertOptimization.Cycles = value;
                else
                    Benchmark.Cycles = value;
            }
        }
        public int InitialBatchSize
        {
            get => IsBertOptimizationBenchmark ? BertOptimization.InitialBatchSize : Benchmark.InitialBatchSize;
            set
            {
                if (IsBertOptimizationBenchmark)
                    BertOptimization.InitialBatchSize = value;
                else
                    Benchmark.InitialBatchSize = value;
            }
        }
        public int SubsequentBatchSize
        {
            get => IsBertOptimizationBenchmark ? BertOptimization.SubsequentBatchSize : Benchmark.SubsequentBatchSize;
            set
            {
                if (IsBertOptimizationBenchmark)
                    BertOptimization.SubsequentBatchSize = value;
                else
                    Benchmark.SubsequentBatchSize = value;
            }
        }
        /// <summary>
        /// Classification-benchmark only: unlike the shared fields, this property ignores the mode
        /// and always uses Benchmark.
        /// </summary>
        public int ProbeSize
        {
            get => Benchmark.ProbeSize;
            set => Benchmark.ProbeSize = value;
        }
        public int AdaptiveLexicalReplayEpochs
        {
            get => Benchmark.AdaptiveLexicalReplayEpochs;
            set => Benchmark.AdaptiveLexicalReplayEpochs = value;
        }
        public double AdaptiveLexicalAggressiveness
        {
            get => Benchmark.AdaptiveLexicalAggressiveness;
            set => Benchmark.AdaptiveLexicalAggressiveness = value;
        }
        /// <summary>
        /// Shown as a comma-separated list. For example, " 1, 2,,3" is stored as [1, 2, 3], because
        /// blank entries are dropped and the rest are trimmed. A non-numeric entry makes int.Parse
        /// throw, and the list is left unchanged.
        /// </summary>
        public string Seeds
        {
            get => string.Join(",",
                (IsBertOptimizationBenchmark ? BertOptimization.Seeds : Benchmark.Seeds));
            set
            {
                var seeds = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(int.Parse).ToList();
                if (IsBertOptimizationBenchmark)
                    BertOptimization.Seeds = seeds;
                else
                    Benchmark.Seeds = seeds;
            }
        }
        /// <summary>
        /// Two stored variants read as "Both"; otherwise the name of the first variant is shown.
        /// </summary>
        public string RuntimeVariant
        {
            get => Benchmark.RuntimeVariants.Count == 2 ? "Both"
                : Benchmark.RuntimeVariants[0].ToString();
            // "Both" stores LexicalOnly and ConfiguredContentMatch; any other text must be an
            // exact enum name, or Enum.Parse throws.
            set => Benchmark.RuntimeVariants = value == "Both" ?
                [BenchmarkRuntimeVariant.LexicalOnly, BenchmarkRuntimeVariant.ConfiguredContentMatch]
                : [Enum.Parse<BenchmarkRuntimeVariant>(value)];
        }
        public string ModelStart
        {
            get => Benchmark.ModelStart.ToString();
            set => Benchmark.ModelStart = Enum.Parse<BenchmarkModelStart>(value);
        }
        /// <summary>
        /// Its setter raises no change notification, so BrowseModelSnapshot raises one itself.
        /// </summary>
        public string ModelSnapshotPath
        {
            get => Benchmark.ModelSnapshotPath;
            set => Benchmark.ModelSnapshotPath = value;
        }
        /// <summary>
        /// Uses the same list-to-string mapping as RuntimeVariant: two scenarios read as "Both",
        /// otherwise the first scenario is shown. The definition is chosen by mode as for Cycles.
        /// </summary>
        public string SamplingScenario
        {
            get => (IsBertOptimizationBenchmark ? BertOptimization.SamplingScenarios : Benchmark.SamplingScenarios).Count == 2
                ? "Both" : (IsBertOptimizationBenchmark ? BertOptimization.SamplingScenarios : Benchmark.SamplingScenarios)[0].ToString();
            set
            {
                // A fresh list is built on each set, so the definition never shares a list
                // instance with an earlier value.
                var scenarios = value == "Both"
                    ? new List<BenchmarkSamplingScenario> { BenchmarkSamplingScenario.Natural, BenchmarkSamplingScenario.Balanced }
                    : new List<BenchmarkSamplingScenario> { Enum.Parse<BenchmarkSamplingScenario>(value) };
                if (IsBertOptimizationBenchmark)
                    BertOptimization.SamplingScenarios = scenarios;
                else
                    Benchmark.SamplingScenarios = scenarios;
            }
        }
        public string FeedbackPolicy
        {
            get => Benchmark.FeedbackPolicy.ToString();
            set => Benchmark.FeedbackPolicy = Enum.Parse<BenchmarkFeedbackPolicy>(value);
        }
        public double TargetPrecision
        {
            get => Benchmark.Thresholds.TargetPrecision;
            set => Benchmark.Thresholds.TargetPrecision = value;
        }
        /// <summary>
        /// Null leaves the default threshold unset in the definition.
        /// </summary>
        public double? DefaultThreshold
        {
            get => Benchmark.Thresholds.DefaultThreshold;
            set => Benchmark.Thresholds.DefaultThreshold = value;
        }
        /// <summary>
        /// Displayed as "Key=Value" pairs sorted by key, ignoring case, and joined with ";". Each
        /// value is formatted with up to three decimals, so 0.9 shows as "0.9" and 0.12345 shows as
        /// "0.123".
        /// </summary>
        public string PerTypeThresholds
        {
            get => string.Join(";", Benchmark.Thresholds.PerTypeThresholds
                .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .Select(item => $"{item.Key}={item.Value:0.###}"));
            // A malformed string throws from ParsePerTypeThresholds, and the existing dictionary
            // stays as it was.
            set => Benchmark.Thresholds.PerTypeThresholds = ParsePerTypeThresholds(value);
        }
        /// <summary>
        /// The BERT definition stores whole seconds: the cast truncates, so 90.7 is stored as 90,
        /// while the classification benchmark keeps the fractional value.
        /// </summary>
        public double MaximumTrainingSeconds
        {
            get => IsBertOptimizationBenchmark ? BertOptimization.MaximumTrainEventSeconds : Benchmark.Acceptance.MaximumTrainingSeconds;
            set
            {
                if (IsBertOptimizationBenchmark)
                    BertOptimization.MaximumTrainEventSeconds = (int)value;
                else
                    Benchmark.Acceptance.MaximumTrainingSeconds = value;
            }
        }
        public double? MinimumAccuracy
        {
            get => Benchmark.Acceptance.MinimumAccuracy;
            set => Benchmark.Acceptance.MinimumAccuracy = value;
        }
        public int? MaximumConfidentErrors
        {
            get => Benchmark.Acceptance.MaximumConfidentErrors;
            set => Benchmark.Acceptance.MaximumConfidentErrors = value;
        }
        /// <summary>
        /// Written only by ValidateDataset, with either a success summary or the failure message.
        /// </summary>
        public string DatasetAuditSummary
        {
            get => _datasetAuditSummary;
            private set { _datasetAuditSummary = value; OnPropertyChanged(); }
        }
        /// <summary>
        /// Lazily creates the classification definition, so reads of benchmark-only properties
        /// never see a null Benchmark, even in Flow mode.
        /// </summary>
        private ClassificationBenchmarkDefinition Benchmark => Settings.Benchmark ??= new();

        /// <summary>
        /// Lazily creates the BERT definition for the same reason.
        /// </summary>
        private BertOptimizationBenchmarkDefinition BertOptimization => Settings.BertOptimization ??= new();
        public int ScreeningCycles
        {
            get => BertOptimization.ScreeningCycles;
            set => BertOptimization.ScreeningCycles = value;
        }
        public int BertConfidentErrorPenalty
        {
            get => BertOptimization.ConfidentErrorPenalty;
            set => BertOptimization.ConfidentErrorPenalty = value;
        }
        public string PythonHome
        {
            get => BertOptimization.PythonHome;
            set => BertOptimization.PythonHome = value;
        }
        public string BertOcrPages
        {
            get => BertOptimization.OcrPages;
            set => BertOptimization.OcrPages = value;
        }
        public string LegacyProbeFolder
        {
            get => BertOptimization.LegacyProbeFolder;
            set => BertOptimization.LegacyProbeFolder = value;
        }
        public string ReferenceDatasetManifestPath
        {
            get => BertOptimization.ReferenceDatasetManifestPath;
            set => BertOptimization.ReferenceDatasetManifestPath = value;
        }
        /// <summary>
        /// Exposes the recipe list as compact JSON with enums written as names. Setting it replaces
        /// the whole list, and the JSON text "null" gives an empty list. Malformed JSON throws from
        /// the deserializer, and the recipes stay as they were.
        /// </summary>
        public string BertRecipesJson
        {
            get => Newtonsoft.Json.JsonConvert.SerializeObject(BertOptimization.Recipes,
                Newtonsoft.Json.Formatting.None,
                new Newtonsoft.Json.Converters.StringEnumConverter());
            set => BertOptimization.Recipes = Newtonsoft.Json.JsonConvert
                .DeserializeObject<List<Brateria.Enterprise.ClassBuilderBert.BertTrainingRecipe>>(value,
                    new Newtonsoft.Json.Converters.StringEnumConverter())
                ?? [];
        }

        /// <summary>
        /// Raises change notifications for every property whose source depends on the mode.
        /// Properties that always use Benchmark, such as ProbeSize, are not included because their
        /// source never moves.
        /// </summary>
        private void NotifyBenchmarkFields()
        {
            OnPropertyChanged(nameof(Cycles));
            OnPropertyChanged(nameof(InitialBatchSize));
            OnPropertyChanged(nameof(SubsequentBatchSize));
            OnPropertyChanged(nameof(Seeds));
            OnPropertyChanged(nameof(SamplingScenario));
            OnPropertyChanged(nameof(MaximumTrainingSeconds));
            OnPropertyChanged(nameof(ScreeningCycles));
            OnPropertyChanged(nameof(BertConfidentErrorPenalty));
            OnPropertyChanged(nameof(PythonHome));
            OnPropertyChanged(nameof(BertOcrPages));
            OnPropertyChanged(nameof(LegacyProbeFolder));
            OnPropertyChanged(nameof(ReferenceDatasetManifestPath));
            OnPropertyChanged(nameof(BertRecipesJson));
        }

        /// <summary>
        /// Parses "Label=0.95;Other=0.90" into a case-insensitive dictionary. For example, "
        /// Invoice = 0.95 ; receipt=0.9" gives Invoice→0.95 and receipt→0.9. Null or empty input
        /// gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, double> ParsePerTypeThresholds(string? value)
        {
            var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var assignment in (value ?? string.Empty).Split(';',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Splits on the first '=' only, so "a=b=c" gives the value "b=c", which fails to
                // parse and is rejected.
                var parts = assignment.Split('=', 2, StringSplitOptions.TrimEntries);
                // Rejects a missing or blank label, a value that double.TryParse cannot read with
                // the current culture, and any value outside 0 to 1.
                if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0])
                    || !double.TryParse(parts[1], out var threshold)
                    || threshold is < 0 or > 1)
                {
                    throw new FormatException($"Invalid per-type threshold '{assignment}'. Use Label=0.95;Other=0.90.");
                }
                // Add throws on a label that repeats, ignoring case, so "A=0.5;a=0.6" fails
                // instead of keeping one of the two values.
                result.Add(parts[0], threshold);
            }
            return result;
        }

        /// <summary>
        /// The getter finds the profile by the stored WorkflowId and returns null if that profile
        /// is gone; the setter matches a Workflow by exact, case-sensitive name.
        /// </summary>
        public string SelectedWorkflow
        {
            get => ProfilesCollection.WorkflowProfiles?.FirstOrDefault(profile => profile.Id == Settings.WorkflowId)?.Name;
            set
            {
                var workflow = ProfilesCollection.WorkflowProfiles?.OfType<Workflow>().FirstOrDefault(profile => profile.Name.Equals(value, StringComparison.Ordinal));
                // An unknown name, or reselecting the current workflow, changes nothing, which
                // keeps the user's flow selections intact.
                if (workflow is not null && workflow.Id != Settings.WorkflowId)
                {
                    Settings.WorkflowId = workflow.Id;
                    Settings.WorkflowName = workflow.Name;
                    // The defaults are set before the rows are rebuilt, and RaiseFlowSelections at
                    // the end of UpdateCollections then shows the new start, stop, classification
                    // and review choices.
                    SetWorkflowDefaults(workflow);
                    UpdateCollections();
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// These four selections convert between activity names and ids through the Activities
        /// rows, so a name not in the rows is stored as Guid.Empty, and an id not in the rows reads
        /// as null.
        /// </summary>
        public string SelectedStartActivity
        {
            get => ActivityName(Settings.Flow.StartActivityId);
            set => Settings.Flow.StartActivityId = ActivityId(value);
        }

        public string SelectedStopActivity
        {
            get => ActivityName(Settings.Flow.StopAfterActivityId);
            set => Settings.Flow.StopAfterActivityId = ActivityId(value);
        }

        public string SelectedClassificationActivity
        {
            get => ActivityName(Settings.Flow.ClassificationActivityId);
            set => Settings.Flow.ClassificationActivityId = ActivityId(value);
        }

        public string SelectedDocReviewActivity
        {
            get => ActivityName(Settings.Flow.DocReviewActivityId);
            set => Settings.Flow.DocReviewActivityId = ActivityId(value);
        }

        private DelegateCommand _saveCommand;
        public DelegateCommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    // The command parameter is taken as the dialog window to close after a
                    // successful save; a null parameter saves without closing anything.
                    _saveCommand = new DelegateCommand(parameter => Save((RadWindow) parameter, false), _ => true);
                }

                return _saveCommand;
            }
        }

        private DelegateCommand _saveAsCommand;
        public DelegateCommand SaveAsCommand
        {
            get
            {
                if (_saveAsCommand == null)
                {
                    // Same save path as SaveCommand, but it always asks for a file name.
                    _saveAsCommand = new DelegateCommand(parameter => Save((RadWindow) parameter, true), _ => true);
                }

                return _saveAsCommand;
            }
        }

        private DelegateCommand _browseResultsFileCommand;
        public DelegateCommand BrowseResultsFileCommand
        {
            get
            {
                if (_browseResultsFileCommand == null)
                {
                    _browseResultsFileCommand = new DelegateCommand(_ => BrowseOutputFolder(), _ => true);
                }

                return _browseResultsFileCommand;
            }
        }

        private DelegateCommand _browseSourceFolderCommand;
        public DelegateCommand BrowseSourceFolderCommand
        {
            get
            {
                if (_browseSourceFolderCommand == null)
                {
                    _browseSourceFolderCommand = new DelegateCommand(_ => BrowseSourceFolder(), _ => true);
                }

                return _browseSourceFolderCommand;
            }
        }

        private DelegateCommand _validateDatasetCommand;
        public DelegateCommand ValidateDatasetCommand
        {
            get
            {
                if (_validateDatasetCommand == null)
                {
                    _validateDatasetCommand = new DelegateCommand(_ => ValidateDataset(), _ => true);
                }

                return _validateDatasetCommand;
            }
        }

        private DelegateCommand _browseModelSnapshotCommand;
        public DelegateCommand BrowseModelSnapshotCommand
        {
            get
            {
                if (_browseModelSnapshotCommand == null)
                {
                    _browseModelSnapshotCommand = new DelegateCommand(_ => BrowseModelSnapshot(), _ => true);
                }

                return _browseModelSnapshotCommand;
            }
        }

        /// <summary>
        /// The folder dialog opens at the current output folder, and a cancelled dialog leaves the
        /// value unchanged.
        /// </summary>
        private void BrowseOutputFolder()
        {
            var browse = new BrowseHandler() { InitialDirectory = ResultsFileName };
            if (browse.FolderBrowserDialog())
                ResultsFileName = browse.SelectedLocation;
        }

        private void BrowseSourceFolder()
        {
            var browse = new BrowseHandler() { InitialDirectory = SourceRoot };
            if (browse.FolderBrowserDialog())
                SourceRoot = browse.SelectedLocation;
        }

        private void ValidateDataset()
        {
            try
            {
                // Copies the current exclusion checkboxes into Settings first, because the
                // preflight reads the flow from Settings, not from the rows.
                Settings.Flow.ExcludedActivityIds = Activities
                    .Where(item => item.IsExcluded)
                    .Select(item => item.ActivityId)
                    .ToList();
                if (Settings.Mode == TestSuiteMode.BertOptimizationBenchmark)
                {
                    // BERT mode uses its own preflight and returns early, skipping the
                    // classification dataset audit.
                    var modelPreflight = new BertOptimizationBenchmarkRunner().ValidatePreflight(Settings);
                    DatasetAuditSummary = $"Valid BERT benchmark: {modelPreflight.DocumentCount} PDF documents across "
                        + $"{modelPreflight.DocumentsPerLabel.Count}/{modelPreflight.CatalogLabels.Count} populated/catalog labels; "
                        + $"{BertOptimization.Recipes.Count} recipe(s), all local dependencies found.";
                    return;
                }
                // Every other mode, Flow included, runs the classification benchmark preflight.
                var preflight = ClassificationBenchmarkPreflight.Validate(Settings);
                var audit = preflight.DatasetAudit;
                DatasetAuditSummary = $"Valid: {audit.DocumentCount} documents; dataset/catalog/profile labels "
                    + $"{audit.DatasetLabels.Count}/{audit.CatalogLabels.Count}/{audit.ClassificationLabels.Count}; "
                    + $"catalog labels without examples: {audit.CatalogLabelsWithoutDatasetExamples.Count}.";
            }
            catch (Exception ex)
            {
                // Any validation exception is shown in the summary text rather than in a popup.
                DatasetAuditSummary = "Validation failed: " + ex.Message;
            }
        }

        private void Save(RadWindow window, bool saveAs)
        {
            try
            {
                // Only field rows with a visible flag, an error-description flag or a non-blank
                // fixed value are persisted, so rows with no settings are not written to the file.
                Settings.Fields = Fields
                    .Where(HasFieldSettings)
                    .Select(item => item.Field).ToList();
                Settings.Flow.ExcludedActivityIds = Activities
                    .Where(item => item.IsExcluded)
                    .Select(item => item.ActivityId)
                    .ToList();

                // A suite with no file name yet, or a Save As request, goes through the file
                // dialog; otherwise the suite is saved to its current file.
                if (string.IsNullOrWhiteSpace(TestSuiteFileName) || saveAs)
                {
                    var dialog = new SaveFileDialog
                    {
                        DefaultExt = ".otf",
                        Filter = "Brateria Test File (.otf)|*.otf",
                        FileName = "Testsuite.otf",
                        InitialDirectory = string.IsNullOrWhiteSpace(TestSuiteFileName) ? null : Path.GetDirectoryName(TestSuiteFileName)
                    };

                    // A cancelled dialog returns without saving, and the window stays open.
                    if (!(dialog.ShowDialog() ?? false))
                        return;
                    TestSuiteFileName = dialog.FileName;
                }

                // The window closes with a true DialogResult only after the write succeeds; a
                // failure shows a popup and keeps the dialog open.
                TestSuiteDefinitionSerializer.Save(TestSuiteFileName, Settings);
                if (window is not null)
                {
                    window.DialogResult = true;
                    window.Close();
                }
            }
            catch (Exception ex)
            {
                Common.UI.Gui.MessageHandler.SendPopupError("Error saving test file", "Failed to save test file: " + ex.Message);
            }
        }


        /// <summary>
        /// Clears and refills every list in one pass, so rows from a previously selected workflow
        /// never remain. If the stored workflow id matches no Workflow, only the workflow names are
        /// refilled and the method returns before raising the flow selections.
        /// </summary>
        private void UpdateCollections()
        {
            WorkflowsList.Clear();
            WorkflowsList.AddRange((ProfilesCollection.WorkflowProfiles ?? []).Select(profile => profile.Name));
            Fields.Clear();
            Activities.Clear();
            ActivityNames.Clear();
            ClassificationActivityNames.Clear();
            DocReviewActivityNames.Clear();

            if (ProfilesCollection.WorkflowProfiles?.OfType<Workflow>().FirstOrDefault(profile => profile.Id == Settings.WorkflowId)
                is not { } workflow)
                return;

            foreach (var activity in workflow.Activities.Where(activity => IsTestActivity(activity.ActivityType)))
            {
                Activities.Add(new WorkflowStep
                {
                    ActivityId = activity.Id,
                    ActivityName = activity.Name,
                    ActivityType = activity.ActivityType.ToString(),
                    ProfileName = activity.ActivitySettings?.Name ?? string.Empty,
                    IsExcluded = Settings.Flow.ExcludedActivityIds.Contains(activity.Id)
                });
                ActivityNames.Add(activity.Name);
                if (activity.ActivityType == ActivityTypes.Classification)
                    ClassificationActivityNames.Add(activity.Name);
                if (activity.ActivityType == ActivityTypes.DocReview)
                    DocReviewActivityNames.Add(activity.Name);

                // Only Extraction activities whose settings are ExtractionSettings contribute
                // field rows.
                if (activity.ActivityType != ActivityTypes.Extraction ||
                    activity.ActivitySettings is not ExtractionSettings extractionSettings)
                    continue;
                foreach (var extractionField in extractionSettings.LoadAllExtractionFields())
                {
                    // A saved field definition is matched by name ignoring case, so its settings
                    // reappear; otherwise a new definition with just the name is created.
                    var field = Settings.Fields.FirstOrDefault(@field =>
                        @field.Name.Equals(extractionField.Name, StringComparison.OrdinalIgnoreCase)) ?? new TestSuiteFieldDefinition
                    {
                        Name = extractionField.Name
                    };

                    // Rows are merged only on an exact-case name match. For example, field "Total"
                    // in activities A and B gives one row whose activity name is "A; B".
                    var row = Fields.FirstOrDefault(@field => @field.Name.Equals(extractionField.Name));
                    if (row is not null)
                        row.ActivityName += "; " + activity.Name;
                    else
                        Fields.Add(new TestSuiteFieldViewModel(field, activity.Name, extractionField.FieldType.ToString()));
                }
            }

            RaiseFlowSelections();
        }

        /// <summary>
        /// Picks defaults from the test activities in workflow order. For example, with
        /// Recognition, Classification and Extraction, the start is Recognition, the classification
        /// step is Classification, the review step is Guid.Empty, and the stop is Extraction. When
        /// a DocReview activity exists, it becomes the stop instead of the last activity.
        /// </summary>
        private void SetWorkflowDefaults(Workflow workflow)
        {
            var testActivities = workflow.Activities.Where(activity => IsTestActivity(activity.ActivityType)).ToArray();
            Settings.Flow.StartActivityId = testActivities.FirstOrDefault()?.Id ?? Guid.Empty;
            Settings.Flow.ClassificationActivityId = testActivities
                .FirstOrDefault(activity => activity.ActivityType == ActivityTypes.Classification)?.Id ?? Guid.Empty;
            Settings.Flow.DocReviewActivityId = testActivities
                .FirstOrDefault(activity => activity.ActivityType == ActivityTypes.DocReview)?.Id ?? Guid.Empty;
            Settings.Flow.StopAfterActivityId = Settings.Flow.DocReviewActivityId != Guid.Empty
                ? Settings.Flow.DocReviewActivityId
                : (testActivities.LastOrDefault()?.Id ?? Guid.Empty);
        }

        private string ActivityName(Guid id) => Activities.FirstOrDefault(item => item.ActivityId == id)?.ActivityName;
        /// <summary>
        /// If two rows share a name, the first one's id is used.
        /// </summary>
        private Guid ActivityId(string name) => Activities.FirstOrDefault(item => item.ActivityName == name)?.ActivityId ?? Guid.Empty;
        private void RaiseFlowSelections()
        {
            OnPropertyChanged(nameof(SelectedStartActivity));
            OnPropertyChanged(nameof(SelectedStopActivity));
            OnPropertyChanged(nameof(SelectedClassificationActivity));
            OnPropertyChanged(nameof(SelectedDocReviewActivity));
        }

        /// <summary>
        /// Decides which field rows Save keeps: a row needs at least one of the three settings to
        /// be written.
        /// </summary>
        private static bool HasFieldSettings(TestSuiteFieldViewModel field)
            => field.IsVisible || field.IsShowErrorDesc || !string.IsNullOrWhiteSpace(field.FixedValue);

        /// <summary>
        /// Only these activity types become rows, flow choices or default candidates; activities of
        /// any other type are left out of the suite.
        /// </summary>
        private static bool IsTestActivity(ActivityTypes type) => type is ActivityTypes.Recognition or ActivityTypes.Extraction
            or ActivityTypes.Classification or ActivityTypes.Scripting or ActivityTypes.Routing or ActivityTypes.DocReview;

        private void BrowseModelSnapshot()
        {
            var browse = new BrowseHandler() { InitialDirectory = ModelSnapshotPath };
            if (browse.FolderBrowserDialog())
            {
                ModelSnapshotPath = browse.SelectedLocation;
                // Raised here because the ModelSnapshotPath setter does not notify on its own.
                OnPropertyChanged(nameof(ModelSnapshotPath));
            }
        }
    }
}
