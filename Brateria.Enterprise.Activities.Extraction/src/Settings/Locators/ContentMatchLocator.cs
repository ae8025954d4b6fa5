/*
 * Classifies each workflow document into a catalog document type. Execute turns each document's
 * OCR result into optimized text and passes it, with optional classifier votes and an adaptive
 * lexical ranking, to a cached ContentMatcher; every ranked candidate becomes one entry in
 * Results. The full matcher and a lexical-only matcher are built lazily under _matcherLock. The
 * adaptive lexical model is loaded, created or reloaded from a snapshot folder under _adaptiveLock
 * and a writer lease. ApplyAdaptiveFeedback trains that model on reviewed labels and saves a
 * snapshot, which later runs detect by comparing stamps.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction.Helpers;
using Brateria.Enterprise.Activities.Extraction.Settings.Bert;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;
using Brateria.Enterprise.ContentMatching;
using Brateria.Enterprise.Activities.Routing.Settings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    /// <summary>
    /// Acts as a classifier locator whose output is the Results list rather than Execute's return
    /// value; each entry carries one candidate type, its per-method scores and a reference to the
    /// document it was computed for.
    /// </summary>
    [Serializable]
    public class ContentMatchLocator : FormatLocator, IClassLocator
    {
        /// <summary>
        /// Serializes the slow path of GetMatcher, so each of _matcher and _lexicalOnlyMatcher is
        /// stored at most once even when several threads miss the unlocked fast path at the same
        /// time.
        /// </summary>
        private readonly object _matcherLock = new object();
        /// <summary>
        /// Guards _adaptiveModel and _adaptiveSnapshotStamp and also wraps every Predict call in
        /// BuildAdaptiveRanking, so prediction and feedback training in this instance do not run on
        /// a model at the same time.
        /// </summary>
        private readonly object _adaptiveLock = new object();
        /// <summary>
        /// Stamp of the persisted primary snapshot that _adaptiveModel was loaded from or last
        /// saved as; ResolveAdaptiveModel reloads whenever the stamp on disk differs, for example
        /// after another process saved a newer snapshot.
        /// </summary>
        private AdaptiveLexicalSnapshotStamp _adaptiveSnapshotStamp = AdaptiveLexicalSnapshotStamp.None;
        /// <summary>
        /// Matcher built from every configured backend and validated against the classifier model
        /// contract before it is stored.
        /// </summary>
        private ContentMatcher _matcher;
        /// <summary>
        /// Matcher built with embedding, rerank, LLM and classifier contributions switched off;
        /// used for lexical-only execution scopes and as the label source for feedback training.
        /// </summary>
        private ContentMatcher _lexicalOnlyMatcher;
        /// <summary>
        /// Cached adaptive model, reused only while _adaptiveSnapshotStamp still equals the latest
        /// stamp in the model folder.
        /// </summary>
        private AdaptiveLexicalModel _adaptiveModel;

        /// <summary>
        /// The two Fields use literal Guids, so every instance reports the same field ids for Type
        /// and Confidence; the default region string is the page selection that the text optimizer
        /// receives in Execute and in ApplyAdaptiveFeedback.
        /// </summary>
        public ContentMatchLocator()
        {
            Results = new List<IClassLocatorResult>();
            Fields = new List<ILocatorField>(2)
            {
                new ClassLocatorField { Id = new Guid("7f2a1c34-0e5b-4a91-9c2d-8b6f4e21aa01"), Name = "Type" },
                new ClassLocatorField { Id = new Guid("7f2a1c34-0e5b-4a91-9c2d-8b6f4e21aa02"), Name = "Confidence" }
            };
            Region = new Region { SearchablePages = "1-5" };
        }

        // Path to the enriched catalog JSON.
        [ConfigurationHelp(
            "Project-relative or absolute path to the enriched catalog JSON that defines the document types and matching examples.",
            DisplayName = "Catalog path",
            Example = "Catalogs\\documenttype_catalog_verrijkt.json")]
        public string CatalogPath { set; get; }

        /// <summary>
        /// Resolved against the project in CreateMatcherOptions; a blank value becomes a null model
        /// path. Validate only requires the folder to exist when EmbeddingBackend is Onnx, not when
        /// it is Auto.
        /// </summary>
        [ConfigurationHelp(
            "Folder containing the ONNX embedding model and tokenizer.json.",
            DisplayName = "ONNX model folder",
            DependsOn = "EmbeddingBackend",
            RequiredWhen = "EmbeddingBackend is Auto or Onnx")]
        public string ModelFolder { set; get; }

        // Optional asymmetric-prefix support for query and passage text.
        [ConfigurationHelp(
            "Optional instruction prefix added to text embedded as a search query.",
            DisplayName = "Embedding query prefix",
            DependsOn = "EmbeddingBackend")]
        public string EmbedQueryPrefix { set; get; }

        /// <summary>
        /// A null prefix is passed to the matcher as an empty string, as is a null query prefix.
        /// </summary>
        [ConfigurationHelp(
            "Optional instruction prefix added to catalog passages before embedding.",
            DisplayName = "Embedding passage prefix",
            DependsOn = "EmbeddingBackend")]
        public string EmbedPassagePrefix { set; get; }

        // How many label scores to emit (candidates for downstream verification).
        [ConfigurationHelp(
            "Number of highest-ranked document-type candidates retained for fusion and optional reranking.",
            DisplayName = "Top N results",
            Unit = "candidates",
            ValidationHint = "Use a value from 1 through 100.")]
        public int TopN { get; set; } = 5;

        // ---- Embedding backend (independent of the lexical index) ----

        [DefaultValue(EmbeddingBackendMode.Auto)]
        [ConfigurationHelp(
            "Embedding engine used beside lexical matching. None is lexical-only; Auto tries Ollama and then the configured ONNX model.",
            DisplayName = "Embedding backend")]
        public EmbeddingBackendMode EmbeddingBackend { get; set; } = EmbeddingBackendMode.Auto;

        /// <summary>
        /// Shared by the embedding backend and by an Ollama LLM backend; Validate checks it as an
        /// absolute http or https URL in both cases, and LoadFromXml restores the default when the
        /// stored value is blank.
        /// </summary>
        [ConfigurationHelp(
            "Base URL of the Ollama service used to create embeddings.",
            DisplayName = "Ollama endpoint",
            Example = "http://localhost:11434",
            DependsOn = "EmbeddingBackend",
            RequiredWhen = "EmbeddingBackend is Auto or Ollama")]
        public string OllamaEndpoint { get; set; } = "http://localhost:11434";

        /// <summary>
        /// LoadFromXml restores the default tag when the stored value is blank or whitespace.
        /// </summary>
        [ConfigurationHelp(
            "Ollama embedding model tag.",
            DisplayName = "Ollama model",
            Example = "bge-m3",
            DependsOn = "EmbeddingBackend",
            RequiredWhen = "EmbeddingBackend is Auto or Ollama")]
        public string OllamaModel { get; set; } = "bge-m3";

        // ---- Fusion weights (reciprocal-rank fusion of the active methods) ----

        [DefaultValue(1.0)]
        [ConfigurationHelp(
            "Relative reciprocal-rank-fusion weight of the lexical match. Zero removes the lexical vote.",
            DisplayName = "Lexical weight")]
        public double LexicalWeight { get; set; } = 1.0;

        /// <summary>
        /// LoadFromXml accepts any non-negative number and otherwise falls back to 1.0;
        /// lexical-only options force it to zero regardless of this value.
        /// </summary>
        [DefaultValue(1.0)]
        [ConfigurationHelp(
            "Relative reciprocal-rank-fusion weight of the embedding match. Zero removes the embedding vote.",
            DisplayName = "Embedding weight",
            DependsOn = "EmbeddingBackend")]
        public double EmbeddingWeight { get; set; } = 1.0;

        // ---- Cross-encoder reranking ----

        [ConfigurationHelp(
            "Cross-encoder reranking provider. None disables reranking; Http calls a compatible /rerank endpoint.",
            DisplayName = "Rerank backend")]
        public RerankBackendMode RerankBackend { get; set; }

        /// <summary>
        /// Validated as an absolute http or https URL only when RerankBackend is Http; null is
        /// passed on as an empty string.
        /// </summary>
        [ConfigurationHelp(
            "Base URL of the compatible /rerank service.",
            DisplayName = "Rerank endpoint",
            Example = "http://localhost:8080",
            DependsOn = "RerankBackend",
            RequiredWhen = "RerankBackend is Http")]
        public string RerankEndpoint { get; set; } = "";

        /// <summary>
        /// LoadFromXml restores the default model id when the stored value is blank.
        /// </summary>
        [ConfigurationHelp(
            "Model id sent to the reranking service.",
            DisplayName = "Rerank model",
            Example = "BAAI/bge-reranker-v2-m3",
            DependsOn = "RerankBackend")]
        public string RerankModel { get; set; } = "BAAI/bge-reranker-v2-m3";

        /// <summary>
        /// Held in plain text in memory; SaveToXml writes it through
        /// PasswordEncryptor.EncryptSettingsValue and LoadFromXml decrypts it again.
        /// </summary>
        [ConfigurationHelp(
            "Optional API key for the reranking service. The value is stored encrypted at rest.",
            DisplayName = "Rerank API key",
            DependsOn = "RerankBackend",
            Sensitive = true)]
        public string RerankApiKey { get; set; } = "";

        /// <summary>
        /// Stored in XML as its integer value and cast back without range check; Validate reports
        /// values outside the enum.
        /// </summary>
        [ConfigurationHelp(
            "Controls whether reranking scores only the Top N shortlist or the complete catalog.",
            DisplayName = "Rerank scope",
            DependsOn = "RerankBackend")]
        public RerankScope RerankScope { get; set; }

        /// <summary>
        /// LoadFromXml keeps any non-negative parsed number and falls back to 2.0 otherwise;
        /// lexical-only options set it to zero.
        /// </summary>
        [DefaultValue(2.0)]
        [ConfigurationHelp(
            "Relative fusion weight of the cross-encoder reranker. Zero removes the reranker vote.",
            DisplayName = "Rerank weight",
            DependsOn = "RerankBackend")]
        public double RerankWeight { get; set; } = 2.0;

        /// <summary>
        /// Off disables both prediction and feedback for this locator; ReplayPa10Layout and
        /// ReplayPa5Layout select 10 and 5 update epochs in ResolveAdaptiveReplayEpochs, and any
        /// other value makes model loading or creation throw.
        /// </summary>
        [ConfigurationHelp(
            "Controls whether reviewed corrections update and use the adaptive lexical model.",
            DisplayName = "Adaptive lexical mode")]
        public AdaptiveLexicalMode AdaptiveLexicalMode { get; set; }

        /// <summary>
        /// Must resolve to a folder: Validate rejects a path naming a file, and
        /// ResolveAdaptiveModel throws when it is blank while the mode is not Off.
        /// </summary>
        [ConfigurationHelp(
            "Folder containing adaptive-lexical-model.json and its snapshot files.",
            DisplayName = "Adaptive model folder",
            DependsOn = "AdaptiveLexicalMode",
            RequiredWhen = "AdaptiveLexicalMode is not Off")]
        public string AdaptiveModelPath { get; set; } = "";

        /// <summary>
        /// Passed to both Load and the constructor of the adaptive model; LoadFromXml accepts
        /// values greater than 0 up to 10 and falls back to 0.5 otherwise.
        /// </summary>
        [ConfigurationHelp(
            "Maximum PA-I update step used while learning from reviewed corrections. It must match the persisted model snapshot.",
            DisplayName = "PA-I aggressiveness",
            DependsOn = "AdaptiveLexicalMode",
            ValidationHint = "Use a positive value up to 10.")]
        public double AdaptiveLexicalAggressiveness { get; set; } = 0.5;

        // ---- Optional LLM escalation for low-confidence / disagreeing results ----

        [ConfigurationHelp(
            "Optional LLM escalation provider used only for low-confidence or disagreeing candidates. None disables escalation.",
            DisplayName = "LLM backend")]
        public LlmBackendMode LlmBackend { get; set; }

        /// <summary>
        /// LoadFromXml restores the default tag when the stored value is blank.
        /// </summary>
        [ConfigurationHelp(
            "Model tag or model id used by the selected LLM provider.",
            DisplayName = "LLM model",
            DependsOn = "LlmBackend",
            RequiredWhen = "LlmBackend is not None")]
        public string LlmModel { get; set; } = "gpt-oss:20b";

        /// <summary>
        /// Checked as an absolute http or https URL only for the OpenAiCompatible backend; null is
        /// loaded and passed on as an empty string.
        /// </summary>
        [ConfigurationHelp(
            "Base URL of the OpenAI-compatible LLM API.",
            DisplayName = "LLM API endpoint",
            Example = "https://api.mistral.ai/v1",
            DependsOn = "LlmBackend",
            RequiredWhen = "LlmBackend is OpenAiCompatible")]
        public string LlmApiEndpoint { set; get; } = "";

        /// <summary>
        /// Encrypted on save and decrypted on load like RerankApiKey; null is passed to the matcher
        /// as an empty string.
        /// </summary>
        [ConfigurationHelp(
            "API key for the OpenAI-compatible LLM provider. The value is stored encrypted at rest.",
            DisplayName = "LLM API key",
            DependsOn = "LlmBackend",
            RequiredWhen = "LlmBackend is OpenAiCompatible",
            Sensitive = true)]
        public string LlmApiKey { set; get; } = "";

        // ---- Trained ClassLocator voter (weighted Reciprocal Rank Fusion) ----

        [DefaultValue(1.0)]
        [ConfigurationHelp(
            "Relative weight of the trained classifier vote. Zero disables this vote.",
            DisplayName = "Classifier weight",
            DependsOn = "ClassifierLocatorId")]
        public double ClassifierWeight { set; get; } = 1.0;

        /// <summary>
        /// Decides which weight counts as the classifier vote: CalibratedLinear uses
        /// ClassifierLinearWeight, every other mode uses ClassifierWeight. A value outside the enum
        /// disables the vote entirely through HasActiveClassifierVote.
        /// </summary>
        [ConfigurationHelp(
            "Strategy used to combine the trained classifier with lexical and embedding evidence.",
            DisplayName = "Classifier fusion mode",
            DependsOn = "ClassifierLocatorId")]
        public ClassifierFusionMode ClassifierFusionMode { get; set; }

        /// <summary>
        /// LoadFromXml keeps values in the closed range 0 to 1 and falls back to 0.05 otherwise;
        /// Validate also flags a weight above 1 in calibrated linear mode.
        /// </summary>
        [DefaultValue(0.05)]
        [ConfigurationHelp(
            "BERT contribution in calibrated linear fusion. The benchmarked default is 5%.",
            DisplayName = "Linear BERT weight",
            DependsOn = "ClassifierFusionMode",
            ValidationHint = "Use a value from 0 through 1.")]
        public double ClassifierLinearWeight { get; set; } = 0.05;

        /// <summary>
        /// LoadFromXml replaces zero or negative stored values with 3.
        /// </summary>
        [ConfigurationHelp(
            "Maximum number of BERT candidates included in calibrated linear fusion.",
            DisplayName = "BERT top N",
            DependsOn = "ClassifierFusionMode",
            ValidationHint = "Use a positive whole number.")]
        public int ClassifierLinearTopN { get; set; } = 3;

        /// <summary>
        /// LoadFromXml keeps finite values from 0 through 100 and falls back to 98 otherwise, for
        /// example 150 becomes 98.
        /// </summary>
        [DefaultValue(98.0)]
        [ConfigurationHelp(
            "Additional calibrated classifier probability required before automatic acceptance in agreement mode.",
            DisplayName = "Agreement confidence",
            Unit = "%",
            DependsOn = "ClassifierFusionMode")]
        public double ClassifierAgreementMinimumConfidence { get; set; } = 98.0;

        /// <summary>
        /// Parsed as a whole-number percentage; Validate requires it not to exceed
        /// ClassifierMatureLexicalMinimumConfidence in AdaptiveMaturityGate mode, so 95 against 90
        /// is reported.
        /// </summary>
        [DefaultValue(50)]
        [ConfigurationHelp(
            "Raw BERT probability required while the proposed lexical type is not yet mature.",
            DisplayName = "Cold-start BERT confidence",
            Unit = "%",
            DependsOn = "ClassifierFusionMode")]
        public int ClassifierColdStartMinimumConfidence { get; set; } = 50;

        /// <summary>
        /// Parsed through ParsePercentage, so a decimal or out-of-range stored value falls back to
        /// 90.
        /// </summary>
        [DefaultValue(90)]
        [ConfigurationHelp(
            "Raw BERT probability required to overrule a mature lexical proposal.",
            DisplayName = "BERT over mature lexical",
            Unit = "%",
            DependsOn = "ClassifierFusionMode")]
        public int ClassifierMatureLexicalMinimumConfidence { get; set; } = 90;

        /// <summary>
        /// When positive and the classifier is a ClassLocator, RunClassifierVote reads the training
        /// document count from the model contract and skips the vote when the count is missing or
        /// lower; LoadFromXml clamps negative values to zero.
        /// </summary>
        [ConfigurationHelp(
            "Minimum reviewed training documents recorded by the BERT manifest before it may select a candidate. Zero keeps legacy behavior.",
            DisplayName = "Minimum reviewed BERT documents",
            Unit = "documents",
            DependsOn = "ClassifierLocatorId")]
        public int ClassifierMinimumTrainingDocuments { get; set; }

        /// <summary>
        /// LoadFromXml replaces zero or negative stored values with 20; Validate rejects values
        /// below 1 in AdaptiveMaturityGate mode.
        /// </summary>
        [ConfigurationHelp(
            "Minimum number of earlier reviewed predictions for a document type before its lexical precision is considered mature.",
            DisplayName = "Lexical maturity observations",
            Unit = "reviews",
            DependsOn = "ClassifierFusionMode")]
        public int LexicalMaturityMinimumObservations { get; set; } = 20;

        /// <summary>
        /// LoadFromXml keeps finite values from 0 through 1 and falls back to 0.75 otherwise.
        /// </summary>
        [DefaultValue(0.75)]
        [ConfigurationHelp(
            "Minimum one-sided precision lower bound required before a lexical document type is considered mature.",
            DisplayName = "Lexical precision lower bound",
            DependsOn = "ClassifierFusionMode")]
        public double LexicalMaturityMinimumPrecisionLowerBound { get; set; } = 0.75;

        /// <summary>
        /// Passed to GetLexicalReliability for each label in AdaptiveMaturityGate mode; LoadFromXml
        /// keeps only finite positive values and otherwise restores this default.
        /// </summary>
        [ConfigurationHelp(
            "Z-score used to calculate the one-sided lexical precision lower bound.",
            DisplayName = "Lexical maturity z-score",
            DependsOn = "ClassifierFusionMode")]
        public double LexicalMaturityPrecisionZScore { get; set; } = 1.2815515655446004;

        /// <summary>
        /// View over ClassifierLocatorId: the getter looks the locator up only when an id is set,
        /// and the setter stores the locator's Id, with null clearing it to Guid.Empty.
        /// </summary>
        public ILocator ClassifierLocator
        {
            get => ClassifierLocatorId != Guid.Empty ? LocatorsCollection.GetItem(ClassifierLocatorId) : null;
            set => ClassifierLocatorId = value?.Id ?? Guid.Empty;
        }

        // The id of the trained ClassLocator used as an additional fusion voter
        // alongside lexical and embedding matching.
        [ConfigurationHelp(
            "Trained ClassLocator whose prediction is combined with lexical and embedding evidence.",
            DisplayName = "Classifier locator")]
        [ConfigurationProperty(ReferenceKind = "locator")]
        public Guid ClassifierLocatorId { get; set; }

        /// <summary>
        /// True only when a classifier id is set, the fusion mode is a defined enum value and the
        /// weight used by that mode is finite and positive. Example: CalibratedLinear with
        /// ClassifierWeight 0 and ClassifierLinearWeight 0.05 is active, while ReciprocalRankFusion
        /// with ClassifierWeight 0 is not.
        /// </summary>
        internal bool HasActiveClassifierVote
        {
            get
            {
                if (ClassifierLocatorId == Guid.Empty || !Enum.IsDefined(ClassifierFusionMode))
                {
                    return false;
                }

                var fusionWeight = ClassifierFusionMode == ClassifierFusionMode.CalibratedLinear
                    ? ClassifierLinearWeight
                    : ClassifierWeight;
                return double.IsFinite(fusionWeight) && fusionWeight > 0;
            }
        }

        /// <summary>
        /// Falls back to ReciprocalRankFusion whenever the vote is inactive, so Validate, the
        /// runtime contract check and feedback training all treat a classifier-less configuration
        /// as plain rank fusion.
        /// </summary>
        internal ClassifierFusionMode EffectiveClassifierFusionMode
        {
            get
            {
                return HasActiveClassifierVote
                    ? ClassifierFusionMode
                    : ClassifierFusionMode.ReciprocalRankFusion;
            }
        }

        public List<IClassLocatorResult> Results { get; set; }
        public List<ILocatorField> Fields { get; set; }

        public override LocatorTypes LocatorType => LocatorTypes.Classifier;

        /// <summary>
        /// Returns the cached matcher for the requested variant, checking without the lock first
        /// and building it under _matcherLock on a miss.
        /// </summary>
        private ContentMatcher GetMatcher(bool lexicalOnly = false)
        {
            if (lexicalOnly && _lexicalOnlyMatcher != null)
            {
                return _lexicalOnlyMatcher;
            }
            if (!lexicalOnly && _matcher != null)
            {
                return _matcher;
            }

            // Options are built inside the lock even when another thread already stored a matcher;
            // the ??= assignments keep whichever instance was stored first.
            lock (_matcherLock)
            {
                var options = CreateMatcherOptions(lexicalOnly);
                if (lexicalOnly)
                {
                    _lexicalOnlyMatcher ??= new ContentMatcher(options);
                    return _lexicalOnlyMatcher;
                }
                var matcher = _matcher ?? new ContentMatcher(options);
                // Validation runs before the full matcher is published, so a contract failure
                // throws out of GetMatcher with _matcher still null and the next call retries;
                // Execute calls GetMatcher outside its per-document try, so the whole run fails.
                ValidateClassifierModelContractForRuntime(matcher.ProcessIds);
                _matcher ??= matcher;
                return _matcher;
            }
        }

        /// <summary>
        /// Copies the locator settings into matcher options, resolving the catalog and ONNX paths
        /// against the project and replacing null strings with empty strings.
        /// </summary>
        internal ContentMatchOptions CreateMatcherOptions(bool lexicalOnly = false)
        {
            // Inactive classifier or lexical-only mode zeroes both classifier weights and forces
            // ReciprocalRankFusion, so the matcher never sees a vote weight for a classifier that
            // is not run.
            var classifierActive = !lexicalOnly && HasActiveClassifierVote;
            var options = new ContentMatchOptions
            {
                CatalogPath = ProjectsCollection.ParseRelativePath(CatalogPath, ProjectId),
                EmbeddingBackend = EmbeddingBackend,
                OllamaEndpoint = OllamaEndpoint,
                OllamaModel = OllamaModel,
                OnnxModelPath = string.IsNullOrWhiteSpace(ModelFolder)
                    ? null
                    : ProjectsCollection.ParseRelativePath(ModelFolder, ProjectId),
                EmbedQueryPrefix = EmbedQueryPrefix ?? "",
                EmbedPassagePrefix = EmbedPassagePrefix ?? "",
                TopN = TopN,
                LlmBackend = LlmBackend,
                LlmModel = LlmModel,
                LlmApiEndpoint = LlmApiEndpoint ?? "",
                LlmApiKey = LlmApiKey ?? "",
                ClassifierWeight = classifierActive ? ClassifierWeight : 0.0,
                ClassifierFusionMode = classifierActive ? ClassifierFusionMode : ClassifierFusionMode.ReciprocalRankFusion,
                ClassifierLinearWeight = classifierActive ? ClassifierLinearWeight : 0.0,
                ClassifierLinearTopN = ClassifierLinearTopN,
                ClassifierAgreementMinimumConfidence = ClassifierAgreementMinimumConfidence,
                ClassifierColdStartMinimumConfidence = ClassifierColdStartMinimumConfidence,
                ClassifierMatureLexicalMinimumConfidence = ClassifierMatureLexicalMinimumConfidence,
                ClassifierMinimumTrainingDocuments = ClassifierMinimumTrainingDocuments,
                LexicalMaturityMinimumObservations = LexicalMaturityMinimumObservations,
                LexicalMaturityMinimumPrecisionLowerBound = LexicalMaturityMinimumPrecisionLowerBound,
                LexicalMaturityPrecisionZScore = LexicalMaturityPrecisionZScore,
                LexicalWeight = LexicalWeight,
                EmbeddingWeight = EmbeddingWeight,
                RerankBackend = RerankBackend,
                RerankEndpoint = RerankEndpoint ?? "",
                RerankModel = RerankModel,
                RerankApiKey = RerankApiKey ?? "",
                RerankScope = RerankScope,
                RerankWeight = RerankWeight
            };
            // The full variant returns the options exactly as configured.
            if (!lexicalOnly)
            {
                return options;
            }

            // Lexical-only removes embedding, rerank and LLM contributions by setting their
            // backends to None and their weights to zero; lexical weight and TopN are kept.
            options.EmbeddingBackend = EmbeddingBackendMode.None;
            options.EmbeddingWeight = 0;
            options.RerankBackend = RerankBackendMode.None;
            options.RerankWeight = 0;
            options.LlmBackend = LlmBackendMode.None;
            return options;
        }

        /// <summary>
        /// Checks that an active classifier fits the catalog labels the full matcher exposes; a
        /// ClassLocator has its model contract inspected and its labels compared with
        /// catalogLabels.
        /// </summary>
        private void ValidateClassifierModelContractForRuntime(IReadOnlyList<string> catalogLabels)
        {
            if (!HasActiveClassifierVote)
            {
                return;
            }

            var classifier = LocatorsCollection.GetItem(ClassifierLocatorId);
            if (classifier is ClassLocator classLocator)
            {
                var contract = ClassLocatorModelContractInspector.Inspect(classLocator);
                ClassLocatorModelContractInspector.ValidateLabels(contract, catalogLabels);
                return;
            }

            // Any other locator, including a missing one, is accepted for ReciprocalRankFusion and
            // AdaptiveMaturityGate but throws for the two modes that need calibrated classifier
            // probabilities.
            if (EffectiveClassifierFusionMode is ClassifierFusionMode.CalibratedLinear
                or ClassifierFusionMode.ConfidenceGatedAgreement)
            {
                throw new InvalidOperationException(
                    $"Content Match locator '{Name}' requires a valid BERT ClassLocator for {EffectiveClassifierFusionMode}.");
            }
        }
        /// <summary>
        /// Processes documents one by one and fills Results; per-document matching errors become
        /// warnings, while cancellation, multi-media documents and matcher construction failures
        /// end the call.
        /// </summary>
        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> docs,
            int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false,
            string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
        {
            progress.Report(new ProgressMessage($"Executing content match locator: {Name}", processId, ProgressTypes.Obsolete));
            // Results is replaced before the null check, so a null docs list still leaves an empty
            // Results rather than the previous run's candidates.
            Results = new List<IClassLocatorResult>();

            if (docs == null) return null;

            // The lexical-only flag comes from the ambient execution scope, not from a setting, so
            // the same locator can run with or without the expensive backends.
            var lexicalOnly = ContentMatchExecutionScope.IsLexicalOnly;
            var classifierActive = !lexicalOnly && HasActiveClassifierVote;
            // Mirrors EffectiveClassifierFusionMode but also falls back to rank fusion in
            // lexical-only scopes.
            var fusionMode = classifierActive
                ? ClassifierFusionMode
                : ClassifierFusionMode.ReciprocalRankFusion;
            var matcher = GetMatcher(lexicalOnly);
            var ocrProvider = new OcrResultProvider(processId, progress, ct);
            // The file filter is case-insensitive and the default pattern matches every name;
            // documents without an original file name skip the filter entirely.
            var fileRegex = new Regex(fileCriteria, RegexOptions.IgnoreCase);
            // The classifier runs once for the whole batch before the loop, and its results are
            // split per document later by BuildClassifierVotes; null means no vote is available
            // for any document.
            var classifierResults = classifierActive
                ? RunClassifierVote(targetText, docs, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, stopOnFirst)
                : null;

            foreach (var doc in docs)
            {
                ct.ThrowIfCancellationRequested();

                if (!string.IsNullOrWhiteSpace(doc.OriginalFileName) && !fileRegex.IsMatch(doc.OriginalFileName))
                {
                    continue;
                }

                // This check sits outside the try block, so a document with zero or several media
                // files aborts the whole run instead of producing a warning.
                if (doc.Media.Count != 1)
                {
                    throw new Exception("ContentMatchLocator only supports documents with a single media file.");
                }

                var ocrResult = ocrProvider.GetOrGenerateOcrResult(doc, OcrSettingsId, OcrSettings, LocatorOcrType, UseFirstAvailableOcrResult, docProcess);
                if (ocrResult == null)
                {
                    progress?.Report(new ProgressMessage(
                        $"Content match locator '{Name}' had no OCR text for document '{Path.GetFileName(doc.StoredFullName)}'.",
                        processId, ProgressTypes.Warning));
                    continue;
                }

                // Same text optimizer BERT uses, so the matcher sees the same representation.
                var optimizer = new TextOptimizer { AddPageSeparator = true };
                // Blank optimized text skips the document silently, without the warning given for
                // missing OCR.
                var text = optimizer.OptimizeText(ocrResult, Region.SearchablePages, Region.Step);
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                try
                {
                    // Resolved per document, so a snapshot saved by feedback during a long run is
                    // picked up for the documents that follow.
                    var adaptiveModel = ResolveAdaptiveModel(matcher);
                    var adaptiveRanking = BuildAdaptiveRanking(adaptiveModel, doc, ocrResult, text);
                    // Null in lexical-only scopes; otherwise BuildClassifierVotes returns null
                    // only when the classifier produced no result list at all, and an empty list
                    // when it ran but had nothing for this document.
                    var classifierVotes = lexicalOnly
                        ? null
                        : BuildClassifierVotes(classifierResults, doc);
                    // The gated modes get an empty vote list instead of null when the classifier
                    // is passive, failed or was not found, so the matcher always receives a list
                    // in those modes.
                    if (classifierActive && (fusionMode == ClassifierFusionMode.ConfidenceGatedAgreement
                        || fusionMode == ClassifierFusionMode.AdaptiveMaturityGate)
                        && classifierVotes == null)
                    {
                        classifierVotes = new List<MethodScore>();
                    }
                    // The fusion-confidence decision is supplied only in CalibratedLinear mode and
                    // only when an adaptive model exists.
                    var linearCalibration = classifierActive
                        && fusionMode == ClassifierFusionMode.CalibratedLinear
                        && adaptiveModel != null
                            ? (Func<string, double, Brateria.Enterprise.ContentMatching.ConfidenceDecision>)adaptiveModel.DecideFusionConfidence
                            : null;
                    // Lexical confidence calibration depends only on the adaptive model, so it is
                    // also used in lexical-only scopes.
                    var lexicalSelectionCalibration = adaptiveModel != null
                        ? (Func<string, double, Brateria.Enterprise.ContentMatching.ConfidenceDecision>)adaptiveModel.DecideConfidence
                        : null;
                    // Maturity lookups are supplied only for AdaptiveMaturityGate and evaluate
                    // each label with the configured z-score.
                    Func<string, Brateria.Enterprise.ContentMatching.PredictionReliabilitySnapshot> lexicalMaturity = classifierActive
                        && fusionMode == ClassifierFusionMode.AdaptiveMaturityGate
                        && adaptiveModel != null
                        ? label => adaptiveModel.GetLexicalReliability(label, LexicalMaturityPrecisionZScore)
                        : null;

                    var output = matcher.Match(text, classifierVotes, adaptiveRanking, linearCalibration, lexicalSelectionCalibration, lexicalMaturity, adaptiveModel?.Algorithm);
                    // The first matcher result is treated as the top candidate here and when
                    // setting IsConfident below.
                    var topResult = output.Results.Count > 0 ? output.Results[0] : null;
                    // Progress line summarizing which methods contributed, using "abstained"
                    // before "on" when the classifier both ran and abstained.
                    progress?.Report(new ProgressMessage(
                        $"Content match '{Name}' [{Path.GetFileName(doc.StoredFullName)}]: " +
                        $"embedding={(output.EmbeddingUsed ? output.EmbeddingBackendUsed : "off (lexical-only)")}, " +
                        $"lexical={output.LexicalBackendUsed}, " +
                        $"classifier={(output.ClassifierAbstained ? "abstained" : output.ClassifierUsed ? "on" : "off")}, " +
                        $"rerank={(output.RerankUsed ? output.RerankBackendUsed : "off")}, " +
                        $"llm={(output.LlmUsed ? output.LlmBackendUsed : "off")}, " +
                        $"top={(topResult != null ? $"{topResult.ProcessId} ({topResult.Confidence}%)" : "none")}",
                        processId, ProgressTypes.Obsolete));

                    // One result per ranked candidate, all sharing the run-level diagnostics;
                    // IsConfident is set only on index 0 and only when the matcher did not ask for
                    // escalation.
                    for (var i = 0; i < output.Results.Count; i++)
                    {
                        var result = output.Results[i];
                        Results.Add(new ContentMatchLocatorResult
                        {
                            Type = result.ProcessId,
                            Confidence = result.Confidence,
                            LexicalScore = result.LexicalScore,
                            EmbeddingScore = result.EmbeddingScore,
                            ClassifierScore = result.ClassifierScore,
                            RerankScore = result.RerankScore,
                            FusedScore = result.FusedScore,
                            MatchedTermsText = string.Join(", ", result.MatchedTerms),
                            AdaptiveLexicalUsed = output.AdaptiveLexicalUsed,
                            LexicalBackendUsed = output.LexicalBackendUsed,
                            EmbeddingUsed = output.EmbeddingUsed,
                            EmbeddingBackendUsed = output.EmbeddingBackendUsed,
                            ClassifierEvaluated = output.ClassifierEvaluated,
                            ClassifierUsed = output.ClassifierUsed,
                            ClassifierAbstained = output.ClassifierAbstained,
                            ClassifierAgreement = output.ClassifierAgreement,
                            ClassifierTopLabel = output.ClassifierTopLabel,
                            ClassifierConfidence = output.ClassifierConfidence,
                            ClassifierIsConfident = output.ClassifierIsConfident,
                            ClassifierSelected = output.ClassifierSelected,
                            ClassifierSelectionThreshold = output.ClassifierSelectionThreshold,
                            ClassifierSelectionThresholdSource = output.ClassifierSelectionThresholdSource,
                            LexicalMaturityObservations = output.LexicalMaturityObservations,
                            LexicalMaturityPrecision = output.LexicalMaturityPrecision,
                            LexicalMaturityPrecisionLowerBound = output.LexicalMaturityPrecisionLowerBound,
                            LexicalMature = output.LexicalMature,
                            IsConfident = i == 0 && !output.NeedsEscalation,
                            RerankUsed = output.RerankUsed,
                            RerankBackendUsed = output.RerankBackendUsed,
                            LlmUsed = output.LlmUsed,
                            LlmBackendUsed = output.LlmBackendUsed,
                            NeedsEscalation = output.NeedsEscalation,
                            ConfidenceScore = output.ConfidenceScore,
                            ConfidenceThreshold = output.ConfidenceThreshold,
                            ConfidenceThresholdSource = output.ConfidenceThresholdSource,
                            ConfidenceCalibrationObservations = output.ConfidenceCalibrationObservations,
                            LexicalTopLabel = output.LexicalTopLabel,
                            LexicalConfidence = output.LexicalConfidence,
                            LexicalIsConfident = output.LexicalIsConfident,
                            Document = doc,
                            FileNameFull = doc.StoredFullName
                        });
                    }

                    // Results accumulates across documents, so only entries whose Document is this
                    // document are handed to the execution scope.
                    ContentMatchExecutionScope.ObserveResults(Results
                        .OfType<ContentMatchLocatorResult>()
                        .Where(result => result.Document == doc)
                        .ToArray());
                }
                catch (Exception ex)
                {
                    // The failure is reported as a warning and the loop moves on; entries already
                    // added for earlier documents stay in Results.
                    progress?.Report(new ProgressMessage(
                        $"Content match failed for document '{doc.StoredFullName}': {ex.Message}",
                        processId, ProgressTypes.Warning));
                }
            }

            // Always null; callers read the candidates from Results.
            return null;
        }

        /// <summary>
        /// Returns classifier results for the batch, or null when the vote is inactive, the
        /// classifier cannot be used, stays passive or fails.
        /// </summary>
        private List<IClassLocatorResult> RunClassifierVote(
            List<string> targetText,
            List<WorkflowDocument> docs,
            int processId,
            IProgress<ProgressMessage> progress,
            CancellationToken ct,
            bool ignorePageRestrictions,
            string fileCriteria,
            IDocumentProcess docProcess,
            bool stopOnFirst)
        {
            if (!HasActiveClassifierVote)
            {
                return null;
            }

            try
            {
                var classifier = LocatorsCollection.GetItem(ClassifierLocatorId);
                // Any IClassLocator can vote; a missing or non-classifier locator only produces a
                // warning.
                if (!(classifier is IClassLocator classLocator))
                {
                    progress?.Report(new ProgressMessage(
                        $"Content match locator '{Name}': configured classifier locator was not found; continuing without the classifier vote.",
                        processId, ProgressTypes.Warning));
                    return null;
                }

                // The training-document gate applies only to ClassLocator instances, since only
                // their model contract is inspected; other classifier locators always vote.
                if (ClassifierMinimumTrainingDocuments > 0
                    && classifier is ClassLocator classLocatorForManifest)
                {
                    var contract = ClassLocatorModelContractInspector.Inspect(classLocatorForManifest);
                    var trainingDocuments = ClassLocatorModelContractInspector.ReadTrainingDocumentCount(contract);
                    if (!trainingDocuments.HasValue || trainingDocuments.Value < ClassifierMinimumTrainingDocuments)
                    {
                        progress?.Report(new ProgressMessage(
                            $"Content match locator '{Name}': classifier remains passive at " +
                            $"{trainingDocuments?.ToString(CultureInfo.InvariantCulture) ?? "unknown"} " +
                            $"reviewed training documents; configured minimum is {ClassifierMinimumTrainingDocuments}.",
                            processId, ProgressTypes.Obsolete));
                        return null;
                    }
                }

                // Without a vote cache the classifier runs on the full batch and its Results are
                // returned directly.
                var voteCache = ContentMatchExecutionScope.ClassifierVoteCache;
                if (voteCache == null)
                {
                    classifier.Execute(targetText, docs, processId, progress, ct, ignorePageRestrictions,
                        fileCriteria, docProcess, stopOnFirst);
                    return classLocator.Results;
                }

                var combined = new List<IClassLocatorResult>();
                var pendingDocs = new List<WorkflowDocument>();
                // Null documents are skipped; cache entries are keyed by classifier id plus
                // StoredFullName.
                foreach (var doc in docs.Where(document => document != null))
                {
                    if (!voteCache.TryGet(ClassifierLocatorId, doc.StoredFullName, out var cachedVotes))
                    {
                        pendingDocs.Add(doc);
                        continue;
                    }
                    // Cached votes are rebuilt as results bound to the current document object
                    // because BuildClassifierVotes matches votes to documents by reference.
                    combined.AddRange(cachedVotes.Select(vote => new ClassLocatorResult
                    {
                        Type = vote.Type,
                        Confidence = vote.Confidence,
                        IsConfident = vote.IsConfident,
                        Document = doc,
                        FileNameFull = doc.StoredFullName
                    }));
                }

                // When every document was cached the classifier is not executed at all.
                if (pendingDocs.Count == 0)
                {
                    return combined;
                }

                // Only uncached documents are sent to the classifier, in a single batch.
                classifier.Execute(targetText, pendingDocs, processId, progress, ct, ignorePageRestrictions,
                    fileCriteria, docProcess, stopOnFirst);
                var results = classLocator.Results ?? new List<IClassLocatorResult>();
                foreach (var doc in pendingDocs)
                {
                    var documentVotes = results.Where(result => result.Document == doc).ToArray();
                    // Each pending document is cached even when it received no votes, so it is not
                    // sent to the classifier again while this cache lives.
                    voteCache.Store(ClassifierLocatorId, doc.StoredFullName, documentVotes.Select(result =>
                        new CachedClassifierVote(result.Type, result.Confidence, result.IsConfident)).ToArray());
                    combined.AddRange(documentVotes);
                }
                return combined;
            }
            catch (Exception ex)
            {
                // Any failure in the vote, including cache or contract errors, is reported and
                // degrades to no classifier vote rather than failing Execute.
                progress?.Report(new ProgressMessage(
                    $"Content match locator '{Name}': classifier vote failed ({ex.Message}); continuing without it.",
                    processId, ProgressTypes.Obsolete));
                return null;
            }
        }

        // Translates the trained ClassLocator's per-document Results into ranked MethodScores
        // for the ContentMatcher's RRF fusion.
        private static List<MethodScore> BuildClassifierVotes(List<IClassLocatorResult> classifierResults, WorkflowDocument doc)
        {
            if (classifierResults == null)
            {
                return null;
            }

            // Keeps this document's votes with a non-blank type and ranks them by descending
            // confidence. Example: A at 90 and B at 60 become rank 0 and rank 1; only A can be
            // confident, and only if the classifier marked it so.
            var perDoc = classifierResults
                .Where(r => r.Document == doc && !string.IsNullOrWhiteSpace(r.Type))
                .OrderByDescending(r => r.Confidence)
                .ToList();
            // An empty list tells the caller that the classifier ran but said nothing for this
            // document, unlike null, which means no classifier results exist.
            if (perDoc.Count == 0)
            {
                return new List<MethodScore>();
            }

            var scores = new List<MethodScore>(perDoc.Count);
            for (var i = 0; i < perDoc.Count; i++)
            {
                scores.Add(new MethodScore
                {
                    ProcessId = perDoc[i].Type,
                    Score = perDoc[i].Confidence,
                    Rank = i,
                    IsConfident = i == 0 && perDoc[i].IsConfident
                });
            }
            return scores;
        }

        /// <summary>
        /// Writes every setting as a child element: enums as integers, doubles with the invariant
        /// culture and both API keys encrypted; the element names must match those read in
        /// LoadFromXml.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            var xn = base.SaveToXml(xml);
            AppendText(xml, xn, "CatalogPath", CatalogPath);
            AppendText(xml, xn, "EmbeddingBackend", ((int)EmbeddingBackend).ToString());
            AppendText(xml, xn, "OllamaEndpoint", OllamaEndpoint);
            AppendText(xml, xn, "OllamaModel", OllamaModel);
            AppendText(xml, xn, "ModelFolder", ModelFolder);
            AppendText(xml, xn, "EmbedQueryPrefix", EmbedQueryPrefix);
            AppendText(xml, xn, "EmbedPassagePrefix", EmbedPassagePrefix);
            AppendText(xml, xn, "TopN", TopN.ToString());
            AppendText(xml, xn, "LlmBackend", ((int)LlmBackend).ToString());
            AppendText(xml, xn, "LlmModel", LlmModel);
            AppendText(xml, xn, "LlmApiEndpoint", LlmApiEndpoint);
            // Encryption happens only here; the property keeps the decrypted value between save
            // and load.
            AppendText(xml, xn, "LlmApiKey", PasswordEncryptor.EncryptSettingsValue(LlmApiKey));
            AppendText(xml, xn, "ClassifierLocatorId", ClassifierLocatorId.ToString());
            AppendText(xml, xn, "ClassifierWeight", ClassifierWeight.ToString(CultureInfo.InvariantCulture));
            AppendText(xml, xn, "ClassifierFusionMode", ((int)ClassifierFusionMode).ToString());
            AppendText(xml, xn, "ClassifierLinearWeight", ClassifierLinearWeight.ToString(CultureInfo.InvariantCulture));
            AppendText(xml, xn, "ClassifierLinearTopN", ClassifierLinearTopN.ToString(CultureInfo.InvariantCulture));
            AppendText(xml, xn, "ClassifierAgreementMinimumConfidence", ClassifierAgreementMinimumConfidence.ToString(CultureInfo.InvariantCulture));
            AppendText(xml, xn, "ClassifierColdStartMinimumConfidence", ClassifierColdStartMinimumConfidence.ToString(CultureInfo.InvariantCulture));
            AppendText(xml, xn, "ClassifierMatureLexicalMinimumConfidence", ClassifierMatureLexicalMinimumConfidence.ToString(CultureInfo.InvariantCulture));
            AppendText(xml, xn, "ClassifierMinimumTrainingDocuments", ClassifierMinimumTrainingDocuments.ToString(CultureInfo.InvariantCulture));
            AppendText(xml, xn, "LexicalMaturityMinimumObservations", LexicalMaturityMinimumObservations.ToString(CultureInfo.InvariantCulture));
            AppendText(xml, xn, "LexicalMaturityMinimumPrecisionLowerBound", LexicalMaturityMinimumPrecisionLowerBound.ToString(CultureInfo.InvariantCulture));
            AppendText(xml, xn, "LexicalMaturityPrecisionZScore", LexicalMaturityPrecisionZScore.ToString(CultureInfo.InvariantCulture));
            AppendText(xml, xn, "LexicalWeight", LexicalWeight.ToString(CultureInfo.InvariantCulture));
            AppendText(xml, xn, "EmbeddingWeight", EmbeddingWeight.ToString(CultureInfo.InvariantCulture));
            AppendText(xml, xn, "RerankBackend", ((int)RerankBackend).ToString());
            AppendText(xml, xn, "RerankEndpoint", RerankEndpoint);
            AppendText(xml, xn, "RerankModel", RerankModel);
            AppendText(xml, xn, "RerankApiKey", PasswordEncryptor.EncryptSettingsValue(RerankApiKey));
            AppendText(xml, xn, "RerankScope", ((int)RerankScope).ToString());
            AppendText(xml, xn, "RerankWeight", RerankWeight.ToString(CultureInfo.InvariantCulture));
            AppendText(xml, xn, "AdaptiveLexicalMode", ((int)AdaptiveLexicalMode).ToString());
            AppendText(xml, xn, "AdaptiveModelPath", AdaptiveModelPath);
            AppendText(xml, xn, "AdaptiveLexicalAggressiveness", AdaptiveLexicalAggressiveness.ToString(CultureInfo.InvariantCulture));
            return xn;
        }

        /// <summary>
        /// String and numeric settings that are blank, unparseable or out of range fall back to the
        /// same defaults as the property initializers; enums are cast from stored integers without
        /// checks, and Validate reports undefined values.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            CatalogPath = SettingsLoader.LoadString(xnMain, "CatalogPath", true);
            EmbeddingBackend = (EmbeddingBackendMode)SettingsLoader.LoadInteger(xnMain, "EmbeddingBackend", true);
            OllamaEndpoint = OrDefault(SettingsLoader.LoadString(xnMain, "OllamaEndpoint", true), "http://localhost:11434");
            OllamaModel = OrDefault(SettingsLoader.LoadString(xnMain, "OllamaModel", true), "bge-m3");
            ModelFolder = SettingsLoader.LoadString(xnMain, "ModelFolder", true);
            EmbedQueryPrefix = SettingsLoader.LoadString(xnMain, "EmbedQueryPrefix", true);
            EmbedPassagePrefix = SettingsLoader.LoadString(xnMain, "EmbedPassagePrefix", true);
            var topN = SettingsLoader.LoadInteger(xnMain, "TopN", true);
            // A stored TopN of 0 or a negative value becomes 5.
            TopN = topN > 0 ? topN : 5;
            LlmBackend = (LlmBackendMode)SettingsLoader.LoadInteger(xnMain, "LlmBackend", true);
            LlmModel = OrDefault(SettingsLoader.LoadString(xnMain, "LlmModel", true), "gpt-oss:20b");
            LlmApiEndpoint = SettingsLoader.LoadString(xnMain, "LlmApiEndpoint", true) ?? "";
            LlmApiKey = PasswordEncryptor.DecryptSettingsValue(SettingsLoader.LoadString(xnMain, "LlmApiKey", true));
            ClassifierLocatorId = SettingsLoader.LoadGuid(xnMain, "ClassifierLocatorId", true);
            var classifierWeightText = SettingsLoader.LoadString(xnMain, "ClassifierWeight", true);
            // Any parseable number is kept here; only an unparseable value falls back to 1.0, and
            // Validate reports negative or non-finite weights when a classifier is set.
            ClassifierWeight = double.TryParse(classifierWeightText, NumberStyles.Any, CultureInfo.InvariantCulture, out var classifierWeight) ? classifierWeight : 1.0;
            ClassifierFusionMode = (ClassifierFusionMode)SettingsLoader.LoadInteger(xnMain, "ClassifierFusionMode", true);
            var classifierLinearWeightText = SettingsLoader.LoadString(xnMain, "ClassifierLinearWeight", true);
            // Example: a stored 1.5 is outside the 0 to 1 range and becomes 0.05.
            ClassifierLinearWeight = double.TryParse(classifierLinearWeightText, NumberStyles.Any, CultureInfo.InvariantCulture, out var classifierLinearWeight) && classifierLinearWeight >= 0 && classifierLinearWeight <= 1 ? classifierLinearWeight : 0.05;
            var classifierLinearTopN = SettingsLoader.LoadInteger(xnMain, "ClassifierLinearTopN", true);
            ClassifierLinearTopN = classifierLinearTopN > 0 ? classifierLinearTopN : 3;
            var agreementMinimumConfidenceText = SettingsLoader.LoadString(xnMain, "ClassifierAgreementMinimumConfidence", true);
            // Parsed with NumberStyles.Float, so group separators are rejected, and the value must
            // lie from 0 through 100.
            ClassifierAgreementMinimumConfidence = double.TryParse(agreementMinimumConfidenceText, NumberStyles.Float, CultureInfo.InvariantCulture, out var agreementMinimumConfidence)
                && double.IsFinite(agreementMinimumConfidence) && agreementMinimumConfidence is >= 0 and <= 100
                ? agreementMinimumConfidence
                : 98;
            // ParsePercentage accepts only integers, so a stored 75.5 falls back to 50.
            ClassifierColdStartMinimumConfidence = ParsePercentage(
                SettingsLoader.LoadString(xnMain, "ClassifierColdStartMinimumConfidence", true), 50);
            ClassifierMatureLexicalMinimumConfidence = ParsePercentage(
                SettingsLoader.LoadString(xnMain, "ClassifierMatureLexicalMinimumConfidence", true), 90);
            // Negative stored counts are clamped to zero, which disables the training-document
            // gate.
            ClassifierMinimumTrainingDocuments = Math.Max(0, SettingsLoader.LoadInteger(
                xnMain, "ClassifierMinimumTrainingDocuments", true));
            var lexicalMaturityMinimumObservations = SettingsLoader.LoadInteger(
                xnMain, "LexicalMaturityMinimumObservations", true);
            LexicalMaturityMinimumObservations = lexicalMaturityMinimumObservations > 0 ? lexicalMaturityMinimumObservations : 20;
            LexicalMaturityMinimumPrecisionLowerBound = ParseUnitInterval(
                SettingsLoader.LoadString(xnMain, "LexicalMaturityMinimumPrecisionLowerBound", true),
                0.75);
            var zScoreText = SettingsLoader.LoadString(xnMain, "LexicalMaturityPrecisionZScore", true);
            // Only finite positive z-scores are kept.
            LexicalMaturityPrecisionZScore = double.TryParse(zScoreText, NumberStyles.Any, CultureInfo.InvariantCulture, out var zScore)
                && double.IsFinite(zScore) && zScore > 0
                ? zScore
                : 1.2815515655446004;
            // Both weights go through ParseWeight, so a negative or unparseable stored value
            // becomes 1.0 and 0 stays 0.
            LexicalWeight = ParseWeight(SettingsLoader.LoadString(xnMain, "LexicalWeight", true));
            EmbeddingWeight = ParseWeight(SettingsLoader.LoadString(xnMain, "EmbeddingWeight", true));
            RerankBackend = (RerankBackendMode)SettingsLoader.LoadInteger(xnMain, "RerankBackend", true);
            RerankEndpoint = SettingsLoader.LoadString(xnMain, "RerankEndpoint", true) ?? "";
            RerankModel = OrDefault(SettingsLoader.LoadString(xnMain, "RerankModel", true), "BAAI/bge-reranker-v2-m3");
            RerankApiKey = PasswordEncryptor.DecryptSettingsValue(SettingsLoader.LoadString(xnMain, "RerankApiKey", true));
            RerankScope = (RerankScope)SettingsLoader.LoadInteger(xnMain, "RerankScope", true);
            var rerankWeightText = SettingsLoader.LoadString(xnMain, "RerankWeight", true);
            // A negative or unparseable rerank weight becomes 2.0.
            RerankWeight = double.TryParse(rerankWeightText, NumberStyles.Any, CultureInfo.InvariantCulture, out var rerankWeight) && rerankWeight >= 0 ? rerankWeight : 2.0;
            AdaptiveLexicalMode = (AdaptiveLexicalMode)SettingsLoader.LoadInteger(xnMain, "AdaptiveLexicalMode", true);
            AdaptiveModelPath = SettingsLoader.LoadString(xnMain, "AdaptiveModelPath", true) ?? "";
            var adaptiveText = SettingsLoader.LoadString(xnMain, "AdaptiveLexicalAggressiveness", true);
            // Example: stored values 0 or 12 both fall back to 0.5, since only values greater than
            // 0 and at most 10 are kept.
            AdaptiveLexicalAggressiveness = double.TryParse(adaptiveText, NumberStyles.Float, CultureInfo.InvariantCulture, out var adaptiveSetting)
                && double.IsFinite(adaptiveSetting) && adaptiveSetting > 0 && adaptiveSetting <= 10
                ? adaptiveSetting
                : 0.5;
            return this;
        }

        /// <summary>
        /// Collects messages instead of throwing; the catalog labels read here are reused by the
        /// adaptive snapshot and classifier contract checks, which are skipped while the list is
        /// empty.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            var results = base.Validate();
            var catalogPath = ProjectsCollection.ParseRelativePath(CatalogPath, ProjectId);
            IReadOnlyList<string> catalogLabels = Array.Empty<string>();
            if (string.IsNullOrWhiteSpace(catalogPath))
            {
                results.Add(new ValidateResult("ContentMatchLocator: catalogus-pad (CatalogPath) is niet ingesteld of kan niet worden gevonden"));
            }
            else if (!File.Exists(catalogPath))
            {
                results.Add(new ValidateResult("ContentMatchLocator: catalogusbestand bestaat niet: '" + catalogPath + "'"));
            }
            else
            {
                try
                {
                    // A catalog needs at least two labels for classification to choose between.
                    catalogLabels = LocalCatalog.ReadDefinitions(catalogPath).Select(item => item.Id).ToArray();
                    if (catalogLabels.Count < 2)
                    {
                        results.Add(new ValidateResult("ContentMatchLocator: de catalogus moet minstens twee geldige proceslabels bevatten"));
                    }
                    // Labels are grouped case-insensitively, so "Invoice" and "invoice" count as a
                    // duplicate; only the first duplicate found is reported.
                    var duplicateLabel = catalogLabels
                        .GroupBy(label => label, StringComparer.OrdinalIgnoreCase)
                        .FirstOrDefault(group => group.Count() > 1);
                    if (duplicateLabel != null)
                    {
                        results.Add(new ValidateResult("ContentMatchLocator: cataloguslabel '" + duplicateLabel.Key + "' komt dubbel of met afwijkend hoofdlettergebruik voor"));
                    }
                }
                catch (Exception ex)
                {
                    results.Add(new ValidateResult("ContentMatchLocator: catalogus kan niet worden gelezen: " + ex.Message));
                }
            }

            // Stored enum integers are cast without checks in LoadFromXml, so undefined values are
            // caught here.
            if (!Enum.IsDefined(EmbeddingBackend) || !Enum.IsDefined(LlmBackend)
                || !Enum.IsDefined(RerankBackend) || !Enum.IsDefined(RerankScope)
                || !Enum.IsDefined(AdaptiveLexicalMode)
                || !Enum.IsDefined(ClassifierFusionMode))
            {
                results.Add(new ValidateResult("ContentMatchLocator: een backend-, rerank-, adaptive- of fusiemodus bevat een onbekende waarde"));
            }
            if (TopN < 1)
            {
                results.Add(new ValidateResult("ContentMatchLocator: TopN moet minstens 1 zijn"));
            }
            if (!AreFiniteNonNegative(LexicalWeight, EmbeddingWeight, RerankWeight))
            {
                results.Add(new ValidateResult("ContentMatchLocator: alle actieve fusiegewichten moeten eindig en niet-negatief zijn"));
            }
            // Classifier weights are checked only when a classifier is referenced, even if the
            // vote is otherwise inactive.
            if (ClassifierLocatorId != Guid.Empty
                && !AreFiniteNonNegative(ClassifierWeight, ClassifierLinearWeight))
            {
                results.Add(new ValidateResult("ContentMatchLocator: de classifiergewichten moeten eindig en niet-negatief zijn"));
            }

            // Only an explicit Onnx backend requires the model folder; Auto is not checked here.
            if (EmbeddingBackend == EmbeddingBackendMode.Onnx)
            {
                var modelPath = ProjectsCollection.ParseRelativePath(ModelFolder, ProjectId);
                if (string.IsNullOrWhiteSpace(modelPath) || !Directory.Exists(modelPath))
                {
                    results.Add(new ValidateResult("ContentMatchLocator: de lokale ONNX-embeddingmodelmap bestaat niet: '" + (modelPath ?? ModelFolder) + "'"));
                }
            }
            // Both Ollama and Auto embedding need a usable endpoint because Auto tries that
            // service.
            if (EmbeddingBackend is EmbeddingBackendMode.Ollama or EmbeddingBackendMode.Auto
                && !TryValidateHttpEndpoint(OllamaEndpoint))
            {
                results.Add(new ValidateResult("ContentMatchLocator: de Ollama-endpoint moet een absolute http(s)-URL zijn"));
            }
            if (RerankBackend == RerankBackendMode.Http && !TryValidateHttpEndpoint(RerankEndpoint))
            {
                results.Add(new ValidateResult("ContentMatchLocator: de reranker-endpoint moet een absolute http(s)-URL zijn"));
            }
            if (LlmBackend == LlmBackendMode.OpenAiCompatible && !TryValidateHttpEndpoint(LlmApiEndpoint))
            {
                results.Add(new ValidateResult("ContentMatchLocator: de OpenAI-compatible LLM-endpoint moet een absolute http(s)-URL zijn"));
            }
            // The Ollama LLM backend reuses OllamaEndpoint.
            if (LlmBackend == LlmBackendMode.Ollama && !TryValidateHttpEndpoint(OllamaEndpoint))
            {
                results.Add(new ValidateResult("ContentMatchLocator: de Ollama LLM-endpoint moet een absolute http(s)-URL zijn"));
            }
            // Adaptive checks apply only when the mode is not Off.
            if (AdaptiveLexicalMode != AdaptiveLexicalMode.Off)
            {
                if (!double.IsFinite(AdaptiveLexicalAggressiveness)
                    || AdaptiveLexicalAggressiveness <= 0 || AdaptiveLexicalAggressiveness > 10)
                {
                    results.Add(new ValidateResult("ContentMatchLocator: adaptive lexical PA C moet groter zijn dan nul en maximaal 10"));
                }

                // The adaptive path must be a folder; a missing folder is accepted because
                // ResolveAdaptiveModel creates the first snapshot.
                var modelPath = ProjectsCollection.ParseRelativePath(AdaptiveModelPath, ProjectId);
                if (string.IsNullOrWhiteSpace(modelPath))
                {
                    results.Add(new ValidateResult("ContentMatchLocator: adaptive lexical staat aan, maar er is geen lokale modelmap ingesteld"));
                }
                else if (File.Exists(modelPath))
                {
                    results.Add(new ValidateResult("ContentMatchLocator: het adaptive lexical modelpad verwijst naar een bestand in plaats van een map"));
                }
                else if (Directory.Exists(modelPath)
                         && AdaptiveLexicalModelStorage.HasSnapshot(modelPath)
                         && !string.IsNullOrWhiteSpace(catalogPath)
                         && File.Exists(catalogPath))
                {
                    try
                    {
                        // Loads the snapshot with the same epochs and aggressiveness used at
                        // runtime; an unsupported mode makes ResolveAdaptiveReplayEpochs throw,
                        // which is reported through the catch below.
                        var persisted = AdaptiveLexicalModel.Load(
                            modelPath, catalogPath,
                            updateEpochs: ResolveAdaptiveReplayEpochs(),
                            aggressiveness: AdaptiveLexicalAggressiveness,
                            logTraining: false,
                            new LexicalFeatureOptions());
                        // Labels are compared as case-insensitive sets, and only when the catalog
                        // was read successfully.
                        if (catalogLabels.Count > 0
                            && !catalogLabels.ToHashSet(StringComparer.OrdinalIgnoreCase)
                                .SetEquals(persisted.Labels))
                        {
                            results.Add(new ValidateResult("ContentMatchLocator: adaptive lexical modellabels komen niet overeen met de catalogus"));
                        }
                    }
                    catch (Exception ex)
                    {
                        results.Add(new ValidateResult("ContentMatchLocator: adaptive lexical snapshot is niet bruikbaar: " + ex.Message));
                    }
                }
            }
            // The classifier checks below use the effective mode, so an inactive vote is validated
            // as plain rank fusion and skips these rules.
            var classifierActive = HasActiveClassifierVote;
            var effectiveFusionMode = EffectiveClassifierFusionMode;
            if (classifierActive && effectiveFusionMode == ClassifierFusionMode.CalibratedLinear)
            {
                if (AdaptiveLexicalMode == AdaptiveLexicalMode.Off)
                {
                    results.Add(new ValidateResult("ContentMatchLocator: calibrated linear fusion vereist het adaptive lexical model"));
                }
                if (ClassifierLinearWeight > 1)
                {
                    results.Add(new ValidateResult("ContentMatchLocator: het BERT-gewicht voor calibrated linear fusion moet tussen 0 en 1 liggen"));
                }
                if (ClassifierLinearTopN < 1)
                {
                    results.Add(new ValidateResult("ContentMatchLocator: calibrated linear fusion vereist minstens één BERT-kandidaat"));
                }
            }
            if (classifierActive && effectiveFusionMode == ClassifierFusionMode.AdaptiveMaturityGate)
            {
                if (AdaptiveLexicalMode == AdaptiveLexicalMode.Off)
                {
                    results.Add(new ValidateResult("ContentMatchLocator: adaptive maturity fusion vereist het adaptive lexical model"));
                }
                if (ClassifierColdStartMinimumConfidence > ClassifierMatureLexicalMinimumConfidence)
                {
                    results.Add(new ValidateResult("ContentMatchLocator: de cold-start classifierdrempel mag niet hoger zijn dan de drempel bij mature lexical"));
                }
                if (LexicalMaturityMinimumObservations < 1
                    || LexicalMaturityMinimumPrecisionLowerBound is < 0 or > 1
                    || !double.IsFinite(LexicalMaturityPrecisionZScore)
                    || LexicalMaturityPrecisionZScore <= 0)
                {
                    results.Add(new ValidateResult("ContentMatchLocator: de adaptive maturity instellingen zijn ongeldig"));
                }
            }
            // The agreement threshold is a percentage and must be finite and lie from 0 through
            // 100.
            if (classifierActive && (!double.IsFinite(ClassifierAgreementMinimumConfidence)
                || ClassifierAgreementMinimumConfidence is < 0 or > 100))
            {
                results.Add(new ValidateResult("ContentMatchLocator: de classifier agreement confidence moet tussen 0 en 100 liggen"));
            }
            if (classifierActive && ClassifierMinimumTrainingDocuments < 0)
            {
                results.Add(new ValidateResult("ContentMatchLocator: minimumaantal BERT-trainingsdocumenten kan niet negatief zijn"));
            }
            // Lookup failures are reported as a missing classifier instead of escaping Validate.
            if (classifierActive)
            {
                try
                {
                    var classifier = LocatorsCollection.GetItem(ClassifierLocatorId);
                    if (!(classifier is IClassLocator))
                    {
                        results.Add(new ValidateResult("ContentMatchLocator: de ingestelde classifier locator bestaat niet of is geen classifier"));
                    }
                    else if (classifier is ClassLocator classLocator)
                    {
                        // The ClassLocator's own error-weight messages are repeated once each,
                        // with blank messages dropped.
                        foreach (var message in classLocator.Validate()
                            .Where(result => result.Weight == ValidateResult.Weights.Error)
                            .Select(result => result.ErrString)
                            .Where(message => !string.IsNullOrWhiteSpace(message))
                            .Distinct(StringComparer.Ordinal))
                        {
                            results.Add(new ValidateResult("ContentMatchLocator: de ClassLocator is niet bruikbaar: " + message));
                        }
                        // Contract and label checks need the catalog labels, so they are skipped
                        // when the catalog could not be read.
                        if (catalogLabels.Count > 0)
                        {
                            try
                            {
                                var contract = ClassLocatorModelContractInspector.Inspect(classLocator);
                                ClassLocatorModelContractInspector.ValidateLabels(contract, catalogLabels);
                                // A positive training-document minimum needs the count in the
                                // model manifest; otherwise RunClassifierVote would keep the
                                // classifier passive on every run.
                                if (ClassifierMinimumTrainingDocuments > 0
                                    && !ClassLocatorModelContractInspector.ReadTrainingDocumentCount(contract).HasValue)
                                {
                                    results.Add(new ValidateResult(
                                        "ContentMatchLocator: de BERT-maturitygate vereist trainingDocuments in benchmark-manifest.json"));
                                }
                            }
                            catch (Exception contractException)
                            {
                                results.Add(new ValidateResult("ContentMatchLocator: ClassLocator/modelcontract is ongeldig: " + contractException.Message));
                            }
                        }
                    }
                    else if (effectiveFusionMode is ClassifierFusionMode.CalibratedLinear
                             or ClassifierFusionMode.ConfidenceGatedAgreement)
                    {
                        results.Add(new ValidateResult("ContentMatchLocator: de gekalibreerde classifierfusie vereist een BERT ClassLocator"));
                    }
                }
                catch (Exception)
                {
                    // Any exception from the lookup or checks above is reported with the same
                    // not-found message.
                    results.Add(new ValidateResult("ContentMatchLocator: de ingestelde classifier locator kon niet worden gevonden"));
                }
            }
            return results;
        }

        /// <summary>
        /// Adds the referenced classifier locator to the components this locator depends on.
        /// </summary>
        public override bool HasComponentId(Guid id)
        {
            if (base.HasComponentId(id))
            {
                return true;
            }
            return ClassifierLocatorId == id;
        }

        /// <summary>
        /// Keeps the classifier reference pointing at the replacement id after the base replaces
        /// its own components.
        /// </summary>
        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            base.ReplaceComponentId(oldId, newId);
            if (ClassifierLocatorId == oldId)
            {
                ClassifierLocatorId = newId;
            }
        }

        /// <summary>
        /// Null values are written as empty elements, which LoadFromXml reads back as blank and
        /// then defaults or parses as needed.
        /// </summary>
        private static void AppendText(XmlDocument xml, XmlElement parent, string name, string value)
        {
            var child = xml.CreateElement(name);
            child.InnerText = value ?? string.Empty;
            parent.AppendChild(child);
        }

        /// <summary>
        /// Treats null, empty and whitespace-only values alike, returning the fallback for all
        /// three.
        /// </summary>
        private static string OrDefault(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// Example: "0" stays 0 and removes that vote, while "-1" and "abc" both become 1.0.
        /// </summary>
        private static double ParseWeight(string value)
        {
            return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var w) && w >= 0 ? w : 1.0;
        }

        /// <summary>
        /// True only if every value is finite and at least zero; NaN or infinity fails.
        /// </summary>
        private static bool AreFiniteNonNegative(params double[] values)
        {
            return values.All(value => double.IsFinite(value) && value >= 0);
        }

        /// <summary>
        /// Requires an absolute URI with an http or https scheme; null, relative paths and other
        /// schemes all fail.
        /// </summary>
        private static bool TryValidateHttpEndpoint(string value)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out var uri)
                && (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Integer-only percentage parse; values outside 0 to 100 or with decimals return the
        /// fallback.
        /// </summary>
        private static int ParsePercentage(string value, int fallback)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                && parsed is >= 0 and <= 100
                ? parsed
                : fallback;
        }

        /// <summary>
        /// Accepts finite values from 0 through 1, otherwise the fallback.
        /// </summary>
        private static double ParseUnitInterval(string value, double fallback)
        {
            return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
                && double.IsFinite(parsed) && parsed >= 0 && parsed <= 1
                    ? parsed
                    : fallback;
        }

        /// <summary>
        /// Returns the model to use for prediction, preferring a model shared by the execution
        /// scope, then this instance's cache, then a snapshot on disk, and finally a newly created
        /// and saved model.
        /// </summary>
        private AdaptiveLexicalModel ResolveAdaptiveModel(ContentMatcher matcher)
        {
            // A scope-shared model wins even when this locator's adaptive mode is Off.
            var sharedModel = ContentMatchExecutionScope.AdaptiveModel;
            if (sharedModel != null)
            {
                return sharedModel;
            }
            if (AdaptiveLexicalMode == AdaptiveLexicalMode.Off)
            {
                return null;
            }
            // Enabled adaptive mode without a folder throws; Execute reports it as a per-document
            // warning.
            if (string.IsNullOrWhiteSpace(AdaptiveModelPath))
            {
                throw new InvalidOperationException("Adaptive lexical is enabled, but no local adaptive model folder is configured.");
            }

            var modelPath = ProjectsCollection.ParseRelativePath(AdaptiveModelPath, ProjectId);
            lock (_adaptiveLock)
            {
                // The cached model is reused only while the latest persisted stamp still matches
                // the one recorded when it was loaded or saved.
                var persistedStamp = AdaptiveLexicalModelStorage.GetLatestPrimaryStamp(modelPath);
                if (_adaptiveModel != null && persistedStamp == _adaptiveSnapshotStamp)
                {
                    return _adaptiveModel;
                }

                // An existing snapshot is loaded without taking the writer lease.
                if (AdaptiveLexicalModelStorage.HasSnapshot(modelPath))
                {
                    _adaptiveModel = LoadAdaptiveModel(matcher, modelPath);
                    _adaptiveSnapshotStamp = AdaptiveLexicalModelStorage.GetLatestPrimaryStamp(modelPath);
                    return _adaptiveModel;
                }

                // The lease is taken before creating a model, and the snapshot check is repeated
                // because another writer may have saved one between the first check and acquiring
                // the lease.
                using var leaseScope = AdaptiveLexicalModelStorage.AcquireWriterLease(modelPath);
                if (AdaptiveLexicalModelStorage.HasSnapshot(modelPath))
                {
                    _adaptiveModel = LoadAdaptiveModel(matcher, modelPath);
                    _adaptiveSnapshotStamp = AdaptiveLexicalModelStorage.GetLatestPrimaryStamp(modelPath);
                    return _adaptiveModel;
                }

                // The first model is built from the catalog labels and saved immediately, so later
                // runs and feedback start from the same snapshot.
                _adaptiveModel = CreateAdaptiveModel(matcher);
                _adaptiveModel.Save(modelPath, overwrite: true);
                _adaptiveSnapshotStamp = AdaptiveLexicalModelStorage.GetLatestPrimaryStamp(modelPath);
                return _adaptiveModel;
            }
        }

        /// <summary>
        /// Loads the persisted snapshot with the current epoch and aggressiveness settings, then
        /// rejects it when its labels differ from the matcher's catalog.
        /// </summary>
        private AdaptiveLexicalModel LoadAdaptiveModel(ContentMatcher matcher, string modelPath)
        {
            var model = AdaptiveLexicalModel.Load(
                modelPath,
                ProjectsCollection.ParseRelativePath(CatalogPath, ProjectId),
                updateEpochs: ResolveAdaptiveReplayEpochs(),
                aggressiveness: AdaptiveLexicalAggressiveness,
                logTraining: false,
                new LexicalFeatureOptions());
            EnsureAdaptiveLabels(matcher, model);
            return model;
        }

        /// <summary>
        /// Builds an untrained model over the matcher's catalog labels without calibration options,
        /// using the same epochs and aggressiveness as loading.
        /// </summary>
        private AdaptiveLexicalModel CreateAdaptiveModel(ContentMatcher matcher)
        {
            var model = new AdaptiveLexicalModel(
                matcher.ProcessIds,
                catalogPath: ProjectsCollection.ParseRelativePath(CatalogPath, ProjectId),
                amiCalibrationOptions: null,
                fusionCalibrationOptions: null,
                updateEpochs: ResolveAdaptiveReplayEpochs(),
                aggressiveness: AdaptiveLexicalAggressiveness,
                logTraining: false,
                new LexicalFeatureOptions());
            EnsureAdaptiveLabels(matcher, model);
            return model;
        }

        /// <summary>
        /// Maps the adaptive mode to update epochs; Off and any undefined mode throw, so callers
        /// must check for Off first.
        /// </summary>
        private int ResolveAdaptiveReplayEpochs()
        {
            return AdaptiveLexicalMode switch
            {
                AdaptiveLexicalMode.ReplayPa10Layout => 10,
                AdaptiveLexicalMode.ReplayPa5Layout => 5,
                _ => throw new InvalidOperationException(
                    $"Unsupported adaptive lexical mode '{AdaptiveLexicalMode}'.")
            };
        }

        /// <summary>
        /// Compares labels as case-insensitive sets, so order and letter case differences are
        /// accepted but a missing or extra label throws.
        /// </summary>
        private static void EnsureAdaptiveLabels(ContentMatcher matcher, AdaptiveLexicalModel model)
        {
            if (!matcher.ProcessIds.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(model.Labels))
            {
                throw new InvalidOperationException("Adaptive lexical model labels do not match the Content Match catalog.");
            }
        }

        /// <summary>
        /// Single-document form of the batch overload.
        /// </summary>
        public TimeSpan ApplyAdaptiveFeedback(WorkflowDocument document, OcrResult ocrResult, string correctLabel)
        {
            return ApplyAdaptiveFeedback(new[] { new AdaptiveLexicalReviewFeedback(document, ocrResult, correctLabel) });
        }

        /// <summary>
        /// Trains the persisted adaptive model on reviewed labels and returns the time spent
        /// training and saving; returns zero when the mode is Off, the batch is empty or no item
        /// has usable text.
        /// </summary>
        public TimeSpan ApplyAdaptiveFeedback(IReadOnlyList<AdaptiveLexicalReviewFeedback> feedback)
        {
            if (AdaptiveLexicalMode == AdaptiveLexicalMode.Off)
            {
                return TimeSpan.Zero;
            }
            ArgumentNullException.ThrowIfNull(feedback);
            if (feedback.Count == 0)
            {
                return TimeSpan.Zero;
            }

            // ToArray runs the per-item checks before any training, so one invalid item rejects
            // the whole batch.
            var reviews = feedback.Select(item =>
            {
                ArgumentNullException.ThrowIfNull(item.Document);
                ArgumentNullException.ThrowIfNull(item.OcrResult);
                if (string.IsNullOrWhiteSpace(item.CorrectLabel))
                {
                    throw new ArgumentException("Adaptive lexical feedback requires a document type.", nameof(feedback));
                }
                var optimizer = new TextOptimizer { AddPageSeparator = true };
                var text = optimizer.OptimizeText(item.OcrResult, Region.SearchablePages, Region.Step);
                // Same id and path scheme as BuildAdaptiveRanking, so training and prediction
                // refer to a document by the same keys.
                var documentId = item.Document.DocumentId.ToString("N");
                return (
                    Document: item.Document,
                    CorrectLabel: item.CorrectLabel,
                    Id: documentId,
                    Path: item.Document.StoredFullName ?? item.Document.OriginalFileName ?? documentId,
                    Text: text,
                    Layout: BuildLayout(item.OcrResult));
            }).Where(item => !string.IsNullOrWhiteSpace(item.Text)).ToArray();
            if (reviews.Length == 0)
            {
                return TimeSpan.Zero;
            }

            // Only the catalog labels are needed here; the lexical-only matcher avoids the
            // classifier contract check that the full matcher performs.
            var matcher = GetMatcher(lexicalOnly: true);
            var modelPath = ProjectsCollection.ParseRelativePath(AdaptiveModelPath, ProjectId);
            lock (_adaptiveLock)
            {
                // Under both the in-process lock and the writer lease, the model is reloaded from
                // disk instead of taken from the cache, so training starts from the latest
                // snapshot.
                using var leaseScope = AdaptiveLexicalModelStorage.AcquireWriterLease(modelPath);
                var model = AdaptiveLexicalModelStorage.HasSnapshot(modelPath)
                    ? LoadAdaptiveModel(matcher, modelPath)
                    : CreateAdaptiveModel(matcher);

                var stopwatch = Stopwatch.StartNew();
                var trainingDocuments = new List<AdaptiveLexicalTrainingDocument>(reviews.Length);
                var lexicalObservations = new List<ConfidenceObservation>(reviews.Length);
                var fusionObservations = new List<ConfidenceObservation>(reviews.Length);
                foreach (var item in reviews)
                {
                    // The reviewed label is matched case-insensitively and replaced by the model's
                    // own spelling; an unknown label throws and nothing is saved.
                    var targetLabel = model.Labels.FirstOrDefault(label => label.Equals(
                        item.CorrectLabel, StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidOperationException(
                            $"DocReview label '{item.CorrectLabel}' does not occur in the Content Match catalog.");
                    // Predictions are taken before ApplyFeedback runs, so each observation records
                    // how the model performed before learning from this batch.
                    var prediction = model.Predict(item.Id, item.Path, item.Text, item.Layout);
                    lexicalObservations.Add(new ConfidenceObservation(
                        prediction.Prediction.PredictedLabel,
                        prediction.Prediction.Confidence,
                        prediction.Prediction.PredictedLabel.Equals(targetLabel, StringComparison.Ordinal)));
                    trainingDocuments.Add(new AdaptiveLexicalTrainingDocument(
                        item.Id,
                        item.Path,
                        targetLabel,
                        item.Text,
                        item.Layout));
                    // Fusion observations apply only in calibrated linear mode and use this
                    // instance's Results from the last Execute; documents absent from Results
                    // contribute none.
                    if (EffectiveClassifierFusionMode == ClassifierFusionMode.CalibratedLinear)
                    {
                        var assigned = Results?.OfType<ContentMatchLocatorResult>()
                            .FirstOrDefault(result => result.Document == item.Document);
                        if (assigned != null && !string.IsNullOrWhiteSpace(assigned.Type))
                        {
                            // Uses the first result for the document, which Execute added in rank
                            // order; the fused score is clamped to 0 to 1, so 1.4 becomes 1.
                            fusionObservations.Add(new ConfidenceObservation(
                                assigned.Type,
                                Math.Clamp(assigned.FusedScore, 0, 1),
                                assigned.Type.Equals(targetLabel, StringComparison.Ordinal)));
                        }
                    }
                }
                // Calibration observations are recorded before the feedback update, and the model
                // is saved only after both.
                model.ObservePredictions(lexicalObservations);
                if (fusionObservations.Count > 0)
                {
                    model.ObserveFusionPredictions(fusionObservations);
                }
                model.ApplyFeedback(trainingDocuments);
                model.Save(modelPath, overwrite: true);
                _adaptiveModel = model;
                // Caching the trained model together with its new stamp lets ResolveAdaptiveModel
                // reuse it without reloading.
                _adaptiveSnapshotStamp = AdaptiveLexicalModelStorage.GetLatestPrimaryStamp(modelPath);
                stopwatch.Stop();
                return stopwatch.Elapsed;
            }
        }

        /// <summary>
        /// Converts the adaptive model's ranking for this document into MethodScores; null when no
        /// adaptive model is active.
        /// </summary>
        private List<MethodScore> BuildAdaptiveRanking(AdaptiveLexicalModel model, WorkflowDocument document, OcrResult ocrResult, string text)
        {
            if (model == null)
            {
                return null;
            }

            var layout = BuildLayout(ocrResult);
            var documentId = document.DocumentId.ToString("N");
            AdaptiveLexicalPrediction prediction;
            lock (_adaptiveLock)
            {
                prediction = model.Predict(
                    documentId,
                    document.StoredFullName ?? document.OriginalFileName ?? documentId,
                    text,
                    layout);
            }
            // Rank follows the model's ranking order; for example, a ranking of A, B, C gives
            // ranks 0, 1 and 2, and only A can be confident, and only when the model's confidence
            // decision says so.
            return prediction.Prediction.Ranking
                .Select((ranked, index) => new MethodScore
                {
                    ProcessId = ranked.Label,
                    Score = ranked.Score,
                    Rank = index,
                    IsConfident = index == 0 && prediction.ConfidenceDecision.IsConfident
                })
                .ToList();
        }

        /// <summary>
        /// Flattens OCR words from all pages into one list that keeps each word's page index, box
        /// and confidence; null word text becomes empty, and the page count comes from the OCR
        /// result.
        /// </summary>
        private static LayoutDocument BuildLayout(OcrResult ocrResult)
        {
            var words = ocrResult.Pages.SelectMany(page => page.Words.Select(word =>
                new LayoutWord(
                    word.Text ?? string.Empty,
                    page.PageIndex,
                    word.Left,
                    word.Top,
                    word.Width,
                    word.Height,
                    word.Confidence)));
            return new LayoutDocument(ocrResult.Pages.Count, words.ToArray());
        }
    }
}
