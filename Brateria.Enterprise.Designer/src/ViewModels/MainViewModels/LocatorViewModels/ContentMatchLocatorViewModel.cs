/*
 * Exposes the settings of a content-match locator to the Designer view as bindable properties.
 * Each property reads from and writes to the locator object directly, and raises a change
 * notification only when the stored value actually changes. Several setters clamp or replace
 * out-of-range input before storing it. Each optional stage (embedding, LLM, rerank, adaptive
 * lexical, classifier) has a checkbox property that toggles between an "off" value and a
 * remembered last "on" value. Browse commands fill path properties from file or folder dialogs. A
 * results CSV is merged from, and read back into, the Results rows, which are filled by the result
 * callbacks at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels;

/// <summary>
/// Designer ViewModel for a <see cref="ContentMatchLocator"/>. Picks a
/// catalog file, the embedding + LLM backends, per-stage weights, top-N,
/// and the embedding prefixes.
/// </summary>
public class ContentMatchLocatorViewModel : BaseLocatorViewModel
{
    /// <summary>
    /// Builds the OCR-settings profile selector on the locator's OcrSettings, then copies the saved
    /// stage values into the remembered fields. The locator must be a ContentMatchLocator:
    /// otherwise Settings is null and the first settings read here throws.
    /// </summary>
    public ContentMatchLocatorViewModel(BaseLocator locator) : base(locator)
    {
        RecognitionSettingsVm = new ProfileStringSelectViewModel("Ocr Settings", ProfilesCollection.OcrSettingsProfiles,
            Settings.OcrSettings, typeof(OcrSettingsViewModel), Locator, this);
        // Each non-disabled value is copied into its _last field, so re-checking a stage brings
        // back the backend it had.
        if (Settings.EmbeddingBackend != EmbeddingBackendMode.None)
        {
            _lastEmbeddingBackend = Settings.EmbeddingBackend;
        }

        if (Settings.LlmBackend != LlmBackendMode.None)
        {
            _lastLlmBackend = Settings.LlmBackend;
        }

        if (Settings.RerankBackend != RerankBackendMode.None)
        {
            _lastRerankBackend = Settings.RerankBackend;
        }

        if (Settings.AdaptiveLexicalMode != AdaptiveLexicalMode.Off)
        {
            _lastAdaptiveLexicalMode = Settings.AdaptiveLexicalMode;
        }

        if (Settings.ClassifierLocatorId != Guid.Empty)
        {
            _lastClassifierLocatorId = Settings.ClassifierLocatorId;
        }
    }

    /// <summary>
    /// Last non-empty classifier locator id. It stays Guid.Empty unless the constructor or the
    /// SelectedClassifierLocator setter stores one. When the classifier checkbox is re-checked,
    /// IsClassifierEnabled first looks for this id in ClassifierLocatorList.
    /// </summary>
    private Guid _lastClassifierLocatorId;

    /// <summary>
    /// Hand-typed view of <see cref="BaseLocatorViewModel.Locator"/>.
    /// </summary>
    public ContentMatchLocator Settings => Locator as ContentMatchLocator;

    /// <summary>
    /// Writes straight through to the locator and notifies only on an actual change, so binding
    /// echoes do not raise a second notification.
    /// </summary>
    public LocatorOcrTypes LocatorOcrType
    {
        get => Settings.LocatorOcrType;
        set
        {
            if (Settings.LocatorOcrType != value)
            {
                Settings.LocatorOcrType = value;
                OnPropertyChanged(nameof(LocatorOcrType));
            }
        }
    }

    /// <summary>
    /// Always Visible; nothing in this class changes it.
    /// </summary>
    public Visibility PerformOcrVisibility => Visibility.Visible;
    private ProfileStringSelectViewModel _recognitionSettingsVm;

    /// <summary>
    /// Created once in the constructor and disposed in Dispose; replacing it through this setter
    /// does not dispose the previous instance.
    /// </summary>
    public ProfileStringSelectViewModel RecognitionSettingsVm
    {
        get => _recognitionSettingsVm;
        set
        {
            if (_recognitionSettingsVm != value)
            {
                _recognitionSettingsVm = value;
                OnPropertyChanged(nameof(RecognitionSettingsVm));
            }
        }
    }

    /// <summary>
    /// Filesystem path of the catalog file.
    /// </summary>
    public string CatalogPath
    {
        get => Settings.CatalogPath;
        // No validation is done. BrowseCatalogPath also assigns through this setter, so a path
        // picked in the dialog reaches the view through the same notification.
        set
        {
            if (Settings.CatalogPath == value) return;
            Settings.CatalogPath = value;
            OnPropertyChanged(nameof(CatalogPath));
        }
    }

    /// <summary>
    /// Mode restored when the adaptive checkbox is checked and no non-Off mode was ever seen,
    /// either in the saved settings or since.
    /// </summary>
    private AdaptiveLexicalMode _lastAdaptiveLexicalMode = AdaptiveLexicalMode.ReplayPa10Layout;

    /// <summary>
    /// Adaptive lexical ranking mode; <c>Disabled</c> turns it off.
    /// </summary>
    public AdaptiveLexicalMode AdaptiveLexicalMode
    {
        get => Settings.AdaptiveLexicalMode;
        set
        {
            if (Settings.AdaptiveLexicalMode == value)
            {
                return;
            }

            // The mode is stored before it is remembered, so the remembered value is only ever a
            // mode that was actually applied.
            Settings.AdaptiveLexicalMode = value;
            if (value != AdaptiveLexicalMode.Off)
            {
                _lastAdaptiveLexicalMode = value;
            }

            OnPropertyChanged(nameof(AdaptiveLexicalMode));
            // IsAdaptiveLexicalEnabled is computed from the mode, so it must be raised here. Its
            // own setter routes through this one and raises nothing itself.
            OnPropertyChanged(nameof(IsAdaptiveLexicalEnabled));
        }
    }

    /// <summary>Items repopulated for the Telerik ComboBox.</summary>
    public IEnumerable<AdaptiveLexicalMode> AdaptiveLexicalModeList => GetEnumValues<AdaptiveLexicalMode>();

    /// <summary>
    /// Checkbox adapter for the adaptive lexical combobox. When checked, the
    /// ViewModel restores the last non-disabled mode.
    /// </summary>
    public bool IsAdaptiveLexicalEnabled
    {
        get => AdaptiveLexicalMode != AdaptiveLexicalMode.Off;
        set
        {
            if (value == IsAdaptiveLexicalEnabled)
            {
                return;
            }

            // Example: the mode is X, and unchecking stores Off while _lastAdaptiveLexicalMode
            // keeps X. Checking again stores X. The early return above stops a redundant check
            // from overwriting the mode.
            AdaptiveLexicalMode = value ? _lastAdaptiveLexicalMode : AdaptiveLexicalMode.Off;
        }
    }

    public string AdaptiveModelPath
    {
        get => Settings.AdaptiveModelPath;
        set
        {
            if (Settings.AdaptiveModelPath == value) return;
            Settings.AdaptiveModelPath = value;
            OnPropertyChanged(nameof(AdaptiveModelPath));
        }
    }

    public double AdaptiveLexicalAggressiveness
    {
        get => Settings.AdaptiveLexicalAggressiveness;
        set
        {
            // Differences under 1e-12 count as equal, so values that differ only by floating-point
            // noise neither overwrite the setting nor raise a notification. No range is enforced.
            if (Math.Abs(Settings.AdaptiveLexicalAggressiveness - value) < 1e-12)
            {
                return;
            }

            Settings.AdaptiveLexicalAggressiveness = value;
            OnPropertyChanged(nameof(AdaptiveLexicalAggressiveness));
        }
    }

    /// <summary>
    /// Backend restored by IsEmbeddingEnabled when the stage is switched on and no non-None backend
    /// has been set yet.
    /// </summary>
    private EmbeddingBackendMode _lastEmbeddingBackend = EmbeddingBackendMode.Ollama;

    /// <summary>
    /// Embedding backend selector; <see cref="EmbeddingBackendMode.None"/>
    /// disables the stage.
    /// </summary>
    public EmbeddingBackendMode EmbeddingBackend
    {
        get => Settings.EmbeddingBackend;
        set
        {
            if (Settings.EmbeddingBackend != value)
            {
                Settings.EmbeddingBackend = value;
                // None is never remembered, so re-enabling cannot restore the disabled state.
                if (value != EmbeddingBackendMode.None)
                {
                    _lastEmbeddingBackend = value;
                }
                OnPropertyChanged(nameof(EmbeddingBackend));
                // The checkbox state derives from this value, so both notifications are raised
                // together on every change.
                OnPropertyChanged(nameof(IsEmbeddingEnabled));
            }
        }
    }

    /// <summary>Items repopulated for the Telerik ComboBox.</summary>
    public IEnumerable<EmbeddingBackendMode> EmbeddingBackendList => GetEnumValues<EmbeddingBackendMode>();

    /// <summary>
    /// Checkbox adapter used in the view; checked = embedding stage active.
    /// Re-checking restores the previously selected backend mode.
    /// </summary>
    public bool IsEmbeddingEnabled
    {
        get => EmbeddingBackend != EmbeddingBackendMode.None;
        set
        {
            if (value == IsEmbeddingEnabled) return;
            // Example: Ollama, unchecked, becomes None with Ollama still remembered; checking
            // again sets Ollama back. Assigning through EmbeddingBackend raises both
            // notifications.
            EmbeddingBackend = value ? _lastEmbeddingBackend : EmbeddingBackendMode.None;
        }
    }

    /// <summary>Ollama endpoint URL.</summary>
    public string OllamaEndpoint
    {
        get => Settings.OllamaEndpoint;
        set
        {
            if (Settings.OllamaEndpoint != value)
            {
                Settings.OllamaEndpoint = value;
                OnPropertyChanged(nameof(OllamaEndpoint));
            }
        }
    }

    /// <summary>Ollama model name.</summary>
    public string OllamaModel
    {
        get => Settings.OllamaModel;
        set
        {
            if (Settings.OllamaModel != value)
            {
                Settings.OllamaModel = value;
                OnPropertyChanged(nameof(OllamaModel));
            }
        }
    }

    /// <summary>
    /// Also set by BrowseModelFolder. Any string is accepted, including one for a folder that does
    /// not exist.
    /// </summary>
    public string ModelFolder
    {
        get => Settings.ModelFolder;
        set
        {
            if (Settings.ModelFolder == value)
            {
                return;
            }
            Settings.ModelFolder = value;
            OnPropertyChanged(nameof(ModelFolder));
        }
    }

    /// <summary>
    /// Optional prefix prepended to query text only.
    /// </summary>
    public string EmbedQueryPrefix
    {
        get => Settings.EmbedQueryPrefix;
        set
        {
            if (Settings.EmbedQueryPrefix != value)
            {
                Settings.EmbedQueryPrefix = value;
                OnPropertyChanged(nameof(EmbedQueryPrefix));
            }
        }
    }

    /// <summary>Optional prefix prepended to every catalog entry.</summary>
    public string EmbedPassagePrefix
    {
        get => Settings.EmbedPassagePrefix;
        set
        {
            if (Settings.EmbedPassagePrefix != value)
            {
                Settings.EmbedPassagePrefix = value;
                OnPropertyChanged(nameof(EmbedPassagePrefix));
            }
        }
    }

    /// <summary>How many top-scored classes to keep in the result.</summary>
    public int TopN
    {
        get => Settings.TopN;
        set
        {
            // Zero or negative input is replaced by 5 before the comparison. For example, entering
            // 0 or -3 stores 5, and entering 12 stores 12.
            var v = value > 0 ? value : 5;
            if (Settings.TopN != v)
            {
                Settings.TopN = v;
                OnPropertyChanged(nameof(TopN));
            }
        }
    }

    /// <summary>
    /// Comma-separated list of pages to search, stored on the locator region.
    /// </summary>
    public string SearchablePages
    {
        // Reads and writes Settings.Region, so the locator's Region must be non-null for this
        // property to work at all.
        get => Settings.Region.SearchablePages;
        set
        {
            if (Settings.Region.SearchablePages != value)
            {
                Settings.Region.SearchablePages = value;
                OnPropertyChanged(nameof(SearchablePages));
            }
        }
    }

    /// <summary>
    /// Backend restored by IsLlmEnabled when the LLM stage is re-enabled before any non-None
    /// backend has been chosen.
    /// </summary>
    private LlmBackendMode _lastLlmBackend = LlmBackendMode.Ollama;

    /// <summary>LLM backend selector; <c>None</c> disables the stage.</summary>
    public LlmBackendMode LlmBackend
    {
        get => Settings.LlmBackend;
        set
        {
            if (Settings.LlmBackend != value)
            {
                Settings.LlmBackend = value;
                if (value != LlmBackendMode.None)
                {
                    _lastLlmBackend = value;
                }
                OnPropertyChanged(nameof(LlmBackend));
                OnPropertyChanged(nameof(IsLlmEnabled));
            }
        }
    }

    /// <summary>Items repopulated for the Telerik ComboBox.</summary>
    public IEnumerable<LlmBackendMode> LlmBackendList => GetEnumValues<LlmBackendMode>();

    /// <summary>Checkbox adapter for the LLM backend combobox.</summary>
    public bool IsLlmEnabled
    {
        get => LlmBackend != LlmBackendMode.None;
        set
        {
            if (value == IsLlmEnabled) return;
            // Same toggle pattern as the embedding stage: off stores None, and on restores
            // _lastLlmBackend.
            LlmBackend = value ? _lastLlmBackend : LlmBackendMode.None;
        }
    }

    /// <summary>LLM model name.</summary>
    public string LlmModel
    {
        get => Settings.LlmModel;
        set
        {
            if (Settings.LlmModel != value)
            {
                Settings.LlmModel = value;
                OnPropertyChanged(nameof(LlmModel));
            }
        }
    }

    /// <summary>LLM endpoint URL.</summary>
    public string LlmApiEndpoint
    {
        get => Settings.LlmApiEndpoint;
        set
        {
            if (Settings.LlmApiEndpoint != value)
            {
                Settings.LlmApiEndpoint = value;
                OnPropertyChanged(nameof(LlmApiEndpoint));
            }
        }
    }

    /// <summary>
    /// API key for the LLM backend.
    /// </summary>
    public string LlmApiKey
    {
        // Held as plain text on the locator settings, like every other string property here.
        get => Settings.LlmApiKey;
        set
        {
            if (Settings.LlmApiKey != value)
            {
                Settings.LlmApiKey = value;
                OnPropertyChanged(nameof(LlmApiKey));
            }
        }
    }

    public ILocator SelectedClassifierLocator
    {
        get
        {
            // With no classifier stored, the "<None>" placeholder at index 0 is shown. First()
            // cannot fail, because the list always contains the placeholder.
            if (Settings.ClassifierLocatorId == Guid.Empty)
            {
                return ClassifierLocatorList.First();
            }

            // A stored id that no longer matches any listed locator also shows the placeholder,
            // but the stored id itself is left unchanged, so IsClassifierEnabled still reads true.
            return ClassifierLocatorList.FirstOrDefault(l => l.Id == Settings.ClassifierLocatorId) ??
                   ClassifierLocatorList.First();
        }
        set
        {
            // && binds tighter than ||, so this reads as null OR (name not null AND starts with
            // "<"). Both null and the "<None>" placeholder therefore map to Guid.Empty, and so
            // does any real locator whose name begins with "<".
            var locatorId = value == null || value.Name is not null && value.Name.StartsWith("<")
                ? Guid.Empty
                : value.Id;

            if (Settings.ClassifierLocatorId != locatorId)
            {
                Settings.ClassifierLocatorId = locatorId;
                // Only a real id is remembered, so clearing the selection keeps the last
                // classifier available for re-enabling.
                if (locatorId != Guid.Empty)
                {
                    _lastClassifierLocatorId = locatorId;
                }
                OnPropertyChanged(nameof(SelectedClassifierLocator));
                // IsClassifierEnabled is computed from the stored id, so it is raised alongside
                // the selection.
                OnPropertyChanged(nameof(IsClassifierEnabled));
            }
        }
    }

    /// <summary>
    /// Checkbox used by the Designer chrome. Checked binds the stage to the
    /// last selected ClassLocator, while unchecked clears it.
    /// </summary>
    public bool IsClassifierEnabled
    {
        get => Settings.ClassifierLocatorId != Guid.Empty;
        set
        {
            if (value == IsClassifierEnabled)
            {
                return;
            }

            if (!value)
            {
                // Null maps to Guid.Empty in the selection setter, which clears the classifier and
                // keeps _lastClassifierLocatorId.
                SelectedClassifierLocator = null;
                return;
            }

            // The remembered locator is preferred. Otherwise the first real entry is used, because
            // Skip(1) passes over the "<None>" placeholder. If the list holds only the
            // placeholder, fallback is null.
            var fallback = ClassifierLocatorList.FirstOrDefault(item => item.Id == _lastClassifierLocatorId)
                           ?? ClassifierLocatorList.Skip(1).FirstOrDefault();
            SelectedClassifierLocator = fallback;
            // A null fallback leaves the id empty, so the selection setter sees no change and
            // raises nothing. This explicit notification makes the bound checkbox read back false
            // after the user checked it.
            if (fallback == null)
            {
                OnPropertyChanged(nameof(IsClassifierEnabled));
            }
        }
    }

    /// <summary>
    /// Built once per instance on first read and never rebuilt, so locators added to
    /// LocatorsCollection later do not appear here.
    /// </summary>
    private List<BaseLocator> _classifierLocatorList;

    public List<BaseLocator> ClassifierLocatorList
    {
        get
        {
            if (_classifierLocatorList is null)
            {
                // Sorted by Name before the placeholder is inserted, so the placeholder always
                // stays at index 0 whatever its name sorts as.
                _classifierLocatorList = LocatorsCollection.ClassLocators.OrderBy(p => p.Name).ToList();
                // This new ClassLocator's Id is never assigned here. The selection setter
                // recognises the entry by its "<" name prefix rather than by its id.
                _classifierLocatorList.Insert(0, new ClassLocator() { Name = "<None>" });
            }
            return _classifierLocatorList;
        }
    }

    /// <summary>
    /// Weights are stored as entered, with exact comparison and no clamping.
    /// </summary>
    public double ClassifierWeight
    {
        get => Settings.ClassifierWeight;
        set
        {
            if (Settings.ClassifierWeight != value)
            {
                Settings.ClassifierWeight = value;
                OnPropertyChanged(nameof(ClassifierWeight));
            }
        }
    }

    public ClassifierFusionMode ClassifierFusionMode
    {
        get => Settings.ClassifierFusionMode;
        set
        {
            if (Settings.ClassifierFusionMode == value) return;
            Settings.ClassifierFusionMode = value;
            OnPropertyChanged(nameof(ClassifierFusionMode));
        }
    }

    /// <summary>
    /// A fresh sequence is built on each read. Values come in ascending order of their underlying
    /// numbers, which is how Enum.GetValues returns them.
    /// </summary>
    public IEnumerable<ClassifierFusionMode> ClassifierFusionModeList => GetEnumValues<ClassifierFusionMode>();

    public double ClassifierLinearWeight
    {
        get => Settings.ClassifierLinearWeight;
        set
        {
            // Clamped before the comparison, so for example 1.4 stores 1.0 and -0.2 stores 0.0.
            // Re-entering 1.4 when 1.0 is stored raises nothing.
            value = Math.Clamp(value, 0.0, 1.0);
            if (Math.Abs(Settings.ClassifierLinearWeight - value) < 1e-12)
            {
                return;
            }

            Settings.ClassifierLinearWeight = value;
            OnPropertyChanged(nameof(ClassifierLinearWeight));
        }
    }

    public int ClassifierLinearTopN
    {
        get => Settings.ClassifierLinearTopN;
        set
        {
            // Values below 1 become 1, so 0 and -5 both store 1.
            value = Math.Max(1, value);
            if (Settings.ClassifierLinearTopN == value) return;
            Settings.ClassifierLinearTopN = value;
            OnPropertyChanged(nameof(ClassifierLinearTopN));
        }
    }

    public double ClassifierAgreementMinimumConfidence
    {
        get => Settings.ClassifierAgreementMinimumConfidence;
        set
        {
            // Uses a 0 to 100 scale, unlike the 0 to 1 linear weight. For example, 150 stores 100.
            value = Math.Clamp(value, 0.0, 100.0);
            if (Settings.ClassifierAgreementMinimumConfidence == value) return;
            Settings.ClassifierAgreementMinimumConfidence = value;
            OnPropertyChanged(nameof(ClassifierAgreementMinimumConfidence));
        }
    }

    public int ClassifierColdStartMinimumConfidence
    {
        get => Settings.ClassifierColdStartMinimumConfidence;
        set
        {
            // Integer 0 to 100 clamp. For example, -10 stores 0 and 101 stores 100.
            value = Math.Clamp(value, 0, 100);
            if (Settings.ClassifierColdStartMinimumConfidence == value) return;
            Settings.ClassifierColdStartMinimumConfidence = value;
            OnPropertyChanged(nameof(ClassifierColdStartMinimumConfidence));
        }
    }

    public int ClassifierMatureLexicalMinimumConfidence
    {
        get => Settings.ClassifierMatureLexicalMinimumConfidence;
        set
        {
            // Same 0 to 100 integer clamp as the cold-start threshold above.
            value = Math.Clamp(value, 0, 100);
            if (Settings.ClassifierMatureLexicalMinimumConfidence == value) return;
            Settings.ClassifierMatureLexicalMinimumConfidence = value;
            OnPropertyChanged(nameof(ClassifierMatureLexicalMinimumConfidence));
        }
    }

    public int ClassifierMinimumTrainingDocuments
    {
        get => Settings.ClassifierMinimumTrainingDocuments;
        set
        {
            // Zero is allowed here; only negative counts are raised to 0.
            value = Math.Max(0, value);
            if (Settings.ClassifierMinimumTrainingDocuments == value) return;
            Settings.ClassifierMinimumTrainingDocuments = value;
            OnPropertyChanged(nameof(ClassifierMinimumTrainingDocuments));
        }
    }

    public int LexicalMaturityMinimumObservations
    {
        get => Settings.LexicalMaturityMinimumObservations;
        set
        {
            // At least one observation is required, so 0 stores 1.
            value = Math.Max(1, value);
            if (Settings.LexicalMaturityMinimumObservations == value)
            {
                return;
            }
            Settings.LexicalMaturityMinimumObservations = value;
            OnPropertyChanged(nameof(LexicalMaturityMinimumObservations));
        }
    }

    public double LexicalMaturityMinimumPrecisionLowerBound
    {
        get => Settings.LexicalMaturityMinimumPrecisionLowerBound;
        set
        {
            // Clamped to 0 to 1 first, then compared with the 1e-12 tolerance. For example, 1.5
            // stores 1.0.
            value = Math.Clamp(value, 0.0, 1.0);
            if (Math.Abs(Settings.LexicalMaturityMinimumPrecisionLowerBound - value) < 1e-12)
            {
                return;
            }
            Settings.LexicalMaturityMinimumPrecisionLowerBound = value;
            OnPropertyChanged(nameof(LexicalMaturityMinimumPrecisionLowerBound));
        }
    }

    public double LexicalMaturityPrecisionZScore
    {
        get => Settings.LexicalMaturityPrecisionZScore;
        set
        {
            // NaN, either infinity, zero and negative input are all replaced by the fixed default.
            // For example, entering 0 stores the default, while 2.0 is kept as entered.
            value = double.IsFinite(value) && value > 0.0
                ? value
                : 1.2815515655446004;
            if (Math.Abs(Settings.LexicalMaturityPrecisionZScore - value) < 1e-12)
            {
                return;
            }
            Settings.LexicalMaturityPrecisionZScore = value;
            OnPropertyChanged(nameof(LexicalMaturityPrecisionZScore));
        }
    }

    public double LexicalWeight
    {
        get => Settings.LexicalWeight;
        set
        {
            if (Settings.LexicalWeight != value)
            {
                Settings.LexicalWeight = value;
                OnPropertyChanged(nameof(LexicalWeight));
            }
        }
    }

    public double EmbeddingWeight
    {
        get => Settings.EmbeddingWeight;
        set
        {
            if (Settings.EmbeddingWeight != value)
            {
                Settings.EmbeddingWeight = value;
                OnPropertyChanged(nameof(EmbeddingWeight));
            }
        }
    }

    public double RerankWeight
    {
        get => Settings.RerankWeight;
        set
        {
            if (Settings.RerankWeight != value)
            {
                Settings.RerankWeight = value;
                OnPropertyChanged(nameof(RerankWeight));
            }
        }
    }

    /// <summary>
    /// Backend restored by IsRerankEnabled when rerank is re-enabled before any non-None backend
    /// has been chosen.
    /// </summary>
    private RerankBackendMode _lastRerankBackend = RerankBackendMode.Http;

    public RerankBackendMode RerankBackend
    {
        get => Settings.RerankBackend;
        set
        {
            if (Settings.RerankBackend != value)
            {
                Settings.RerankBackend = value;
                if (value != RerankBackendMode.None)
                {
                    _lastRerankBackend = value;
                }
                OnPropertyChanged(nameof(RerankBackend));
                OnPropertyChanged(nameof(IsRerankEnabled));
            }
        }
    }

    /// <summary>Items repopulated for the Telerik ComboBox.</summary>
    public IEnumerable<RerankBackendMode> RerankBackendList => GetEnumValues<RerankBackendMode>();

    /// <summary>Checkbox adapter for the rerank backend combobox.</summary>
    public bool IsRerankEnabled
    {
        get => RerankBackend != RerankBackendMode.None;
        set
        {
            if (value == IsRerankEnabled) return;
            // Same toggle pattern as the embedding and LLM stages, using _lastRerankBackend.
            RerankBackend = value ? _lastRerankBackend : RerankBackendMode.None;
        }
    }

    /// <summary>Rerank endpoint URL.</summary>
    public string RerankEndpoint
    {
        get => Settings.RerankEndpoint;
        set
        {
            if (Settings.RerankEndpoint != value)
            {
                Settings.RerankEndpoint = value;
                OnPropertyChanged(nameof(RerankEndpoint));
            }
        }
    }

    /// <summary>Rerank model name.</summary>
    public string RerankModel
    {
        get => Settings.RerankModel;
        set
        {
            if (Settings.RerankModel != value)
            {
                Settings.RerankModel = value;
                OnPropertyChanged(nameof(RerankModel));
            }
        }
    }

    /// <summary>
    /// API key for the rerank backend.
    /// </summary>
    public string RerankApiKey
    {
        get => Settings.RerankApiKey;
        set
        {
            if (Settings.RerankApiKey != value)
            {
                Settings.RerankApiKey = value;
                OnPropertyChanged(nameof(RerankApiKey));
            }
        }
    }

    /// <summary>
    /// Plain write-through with an exact comparison; the bound choices come from RerankScopeList.
    /// </summary>
    public RerankScope RerankScope
    {
        get => Settings.RerankScope;
        set
        {
            if (Settings.RerankScope != value)
            {
                Settings.RerankScope = value;
                OnPropertyChanged(nameof(RerankScope));
            }
        }
    }

    /// <summary>Items repopulated for the Telerik ComboBox.</summary>
    public IEnumerable<RerankScope> RerankScopeList => GetEnumValues<RerankScope>();

    private DelegateCommand _browseCatalogPathCommand;

    public DelegateCommand BrowseCatalogPathCommand
    {
        get
        {
            // The command is created on first read and reused afterwards. Its can-execute
            // predicate always returns true, and the parameter is ignored.
            return _browseCatalogPathCommand ?? (_browseCatalogPathCommand = new DelegateCommand(p => BrowseCatalogPath(),
                p => true));
        }
    }

    private DelegateCommand _browseModelFolderCommand;

    public DelegateCommand BrowseModelFolderCommand
    {
        get
        {
            // Same lazy single-instance pattern as the catalog command; it opens a folder picker.
            return _browseModelFolderCommand ?? (_browseModelFolderCommand =
                new DelegateCommand(p => BrowseModelFolder(), p => true));
        }
    }
    private DelegateCommand _browseAdaptiveModelCommand;

    public DelegateCommand BrowseAdaptiveModelCommand
    {
        get
        {
            // Same lazy pattern again. Note that it opens a folder dialog even though the target
            // property is named as a path.
            return _browseAdaptiveModelCommand ?? (_browseAdaptiveModelCommand =
                new DelegateCommand(_ => BrowseAdaptiveModel(), _ => true));
        }
    }

    // Lists all values of the given enum.
    private static IEnumerable<T> GetEnumValues<T>() where T : struct, Enum
        => Enum.GetValues(typeof(T)).Cast<T>();

    private void BrowseCatalogPath()
    {
        // The dialog is set up for JSON files only.
        var browse = new Common.UI.Gui.BrowseHandler
        {
            DefaultExtension = ".json",
            DefaultFilter = "Json Files (.json)|*.json"
        };
        // The dialog starts in the folder of the current catalog path, but only if that folder
        // exists. A root path yields a null directory, which Directory.Exists reports as missing.
        if (!string.IsNullOrWhiteSpace(CatalogPath) &&
            Directory.Exists(Path.GetDirectoryName(CatalogPath)))
        {
            browse.InitialDirectory = Path.GetDirectoryName(CatalogPath);
        }

        // Cancelling leaves CatalogPath untouched. A pick goes through the property setter, so the
        // view is notified.
        if (browse.OpenFileDialog())
        {
            CatalogPath = browse.SelectedLocation;
        }
    }

    /// <summary>
    /// Folder picker for the model folder.
    /// </summary>
    private void BrowseModelFolder()
    {
        var browse = new Common.UI.Gui.BrowseHandler();
        // The dialog starts in the current folder only if it exists. Otherwise the dialog's own
        // default is used.
        if (!string.IsNullOrWhiteSpace(ModelFolder) && Directory.Exists(ModelFolder))
        {
            browse.InitialDirectory = ModelFolder;
        }

        if (browse.FolderBrowserDialog())
        {
            ModelFolder = browse.SelectedLocation;
        }
    }

    private void BrowseAdaptiveModel()
    {
        var browse = new Common.UI.Gui.BrowseHandler();
        // AdaptiveModelPath is treated as a folder here, and it seeds the dialog only when that
        // folder exists.
        if (!string.IsNullOrWhiteSpace(AdaptiveModelPath) && Directory.Exists(AdaptiveModelPath))
        {
            browse.InitialDirectory = AdaptiveModelPath;
        }
        // A cancelled dialog leaves the path unchanged.
        if (browse.FolderBrowserDialog())
        {
            AdaptiveModelPath = browse.SelectedLocation;
        }
    }

    private RadObservableCollection<LocatorClassResultViewModel> _results;

    /// <summary>
    /// Created lazily and filled by FileGroupViewModelClassLocatorResultAction. Both CSV methods
    /// below work over these rows.
    /// </summary>
    public RadObservableCollection<LocatorClassResultViewModel> Results =>
        _results ?? (_results = new RadObservableCollection<LocatorClassResultViewModel>());

    /// <summary>
    /// Reads the results CSV (one row per document, semicolon-separated)
    /// and applies its values onto the matching result rows, then reports
    /// the counts.
    /// </summary>
    protected override void ProcessResultsFile()
    {
        try
        {
            var countSuccess = 0;
            var countError = 0;

            // Each row's match list is emptied first, so processing the file again starts from
            // empty lists instead of adding to old entries.
            Results.ToList().ForEach(p => p.MatchList.Clear());
            // ResultsFileName is read whole. A missing file, or an empty one (where data[0]
            // fails), ends up in the catch below as a popup.
            var data = File.ReadAllLines(ResultsFileName);
            // The first line is the header, and its column names become the keys stored in each
            // MatchList.
            var header = data[0].Split(';');

            // Data rows start at index 1, skipping the header.
            for (var ix = 1; ix < data.Length; ix++)
            {
                var rowData = data[ix].Split(';');
                // The first column is matched against each row's file name, ignoring case. Only
                // the first matching row is updated.
                var row = Results.FirstOrDefault(p =>
                    p.Result.FileName.Equals(rowData[0], StringComparison.InvariantCultureIgnoreCase));
                if (row is not null)
                {
                    var defaultValue = true;
                    for (var colIx = 1; colIx < rowData.Length; colIx++)
                    {
                        // Only column 1 decides success. A null Type or a different value,
                        // compared after trimming and ignoring case, marks the document as not
                        // matching.
                        if (colIx == 1)
                        {
                            if (!(row.Result.Type?.Equals(rowData[1].Trim(), StringComparison.InvariantCultureIgnoreCase) ??
                                false))
                                defaultValue = false;
                        }

                        // Example: with the header "FileName;Type" and the row "a.pdf; Invoice ",
                        // the entry ("Type", "Invoice") is added. A row with more fields than the
                        // header makes header[colIx] throw into the catch.
                        row.MatchList.Add(header[colIx], rowData[colIx].Trim());
                    }

                    // A CSV row holding only a file name never enters the column loop, so it keeps
                    // defaultValue true and counts as a success.
                    if (defaultValue) countSuccess++;
                }
                else
                {
                    // countError counts CSV lines with no matching result row, not result rows
                    // that are missing from the CSV.
                    countError++;
                }
            }

            // The same rows are removed and re-added so that Results raises collection
            // notifications, and views bound to it redraw rows whose MatchList changed in place.
            var results = Results.ToList();
            Results.Clear();
            Results.AddRange(results);
            // With 10 results, 6 successes and 1 unmatched CSV row, the message shows 10, 6, 4 and
            // 1.
            Common.UI.Gui.MessageHandler.SendPopupMessage(Designer.Properties.Resources.Message_LocatorResults_Title,
                data is not null
                    ? string.Format(Designer.Properties.Resources.Message_LocatorResults,
                        Results.Count, countSuccess, Results.Count - countSuccess, countError)
                    : null);
        }
        catch (Exception ex)
        {
            // Any failure, whether reading the file or a bad row, ends processing with a popup,
            // and no counts are shown.
            Common.UI.Gui.MessageHandler.SendPopupError("Error checking results file", ex.Message);
        }
    }

    /// <summary>
    /// Merges the in-memory result rows into the results CSV: missing files
    /// are appended and rows without a type are filled in, while existing
    /// values are kept.
    /// </summary>
    protected override void UpdateResultsFile()
    {
        try
        {
            // With no usable results file, a save dialog asks where to create one, and the header
            // line is written before merging.
            if (string.IsNullOrWhiteSpace(ResultsFileName) || !File.Exists(ResultsFileName))
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    DefaultExt = ".csv",
                    Filter = "Csv Files (.csv)|*.csv",
                    FileName = "Results.csv"
                };
                if (dlg.ShowDialog() == true)
                {
                    ResultsFileName = dlg.FileName;
                }

                // Writing the header first means the read below always returns it as the first
                // line, so the merge never treats it as missing.
                File.WriteAllText(ResultsFileName, "FileName;Type");
            }

            var csvRows = File.ReadAllLines(ResultsFileName).ToList();
            foreach (var res in Results)
            {
                // Matching is by lower-cased prefix. For example, the result "a.pdf" also matches
                // an existing line "a.pdf.bak;X", and that line then counts as present.
                var row = csvRows.FirstOrDefault(p => p.ToLower().StartsWith(res.Result.FileName.ToLower()));
                // An unmatched file is appended with its current Type. A matched line with a blank
                // second field is replaced in place. A matched line without a ';' makes
                // Split(';')[1] throw into the catch.
                if (row == null)
                {
                    csvRows.Add(res.Result.FileName + ";" + res.Result.Type);
                }
                else if (string.IsNullOrWhiteSpace(row.Split(';')[1]))
                {
                    csvRows[csvRows.IndexOf(row)] = res.Result.FileName + ";" + res.Result.Type;
                }
            }

            // The whole list is written back, so existing lines keep their order and values, and
            // new ones go at the end.
            File.WriteAllLines(ResultsFileName, csvRows);
            // The file now exists, so the process command is asked to re-evaluate whether it can
            // run.
            ProcessResultsFileCommand.InvalidateCanExecute();
        }
        catch (Exception ex)
        {
            Common.UI.Gui.MessageHandler.SendPopupError("Error checking results file", ex.Message);
        }
    }

    /// <summary>
    /// Both the base resources and the OCR selector are released only on the disposing path; a
    /// finalizer call does nothing here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            base.Dispose(true);
            RecognitionSettingsVm?.Dispose();
        }
    }

    private void CollectionItemClassMessageHandler(Common.Structures.ProgressMessage data)
    {
        // Progress messages are forwarded unchanged through the base SendMessage.
        SendMessage(data);
    }

    private void CollectionItemClassLocatorResultAction(Common.Interfaces.IClassLocatorResult p)
    {
        // Stamps the current test file onto each result before it is used.
        p.FileNameFull = TestFileName;
    }

    private void FileGroupViewModelClassLocatorResultAction(Common.Interfaces.IClassLocatorResult p)
    {
        // Each result is wrapped in a row view model and appended to Results. This is the only
        // place in this class where rows are added.
        Results.Add(new LocatorClassResultViewModel(p, this));
    }

}
