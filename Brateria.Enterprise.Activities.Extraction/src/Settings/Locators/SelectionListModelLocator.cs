/*
 * Classifies documents against a selection-list model loaded from a versioned model folder. A
 * linked ONNX classifier's votes can be fused in, and a second locator of this same type can
 * cross-check the result. Execute and the test-document methods share one path: read OCR pages
 * through this locator's region and OCR settings, predict with the model, restrict candidate types
 * through an optional script locator, then add process titles, the work-process hierarchy,
 * crossmatch and the after-classify session. A text-profile hash ties predictions and fusion
 * bindings to the page range and OCR settings used. The remaining members handle XML settings,
 * copy-paste of linked components and the crossmatch mapping, and validation.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.SelectionListModel;
using Brateria.Enterprise.Scripting;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.SelectionListBuilder;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

/// <summary>
/// Classifies documents with a selection list process model and produces class locator results.
/// </summary>
[Serializable]
public sealed class SelectionListModelLocator : FormatLocator, IClassificationLocator
{
    /// <summary>
    /// Created on first use by Execute through Interlocked.CompareExchange, so racing threads still
    /// end up sharing one lock object. Because the field is non-serialized it is null again after
    /// deserialization, and the same call re-creates it.
    /// </summary>
    [NonSerialized] private object? executionLock;
    public const string ScriptFolder = "SelectionListClassification";
    public const string ScriptTemplate = "SampleSelectionListClassify";
    public Guid SecondaryLocatorId { get; set; }
    public string? CrossmatchMappingPath { get; set; }
    public string? EmbeddedCrossmatchMapping { get; set; }
    public CrossmatchMode CrossmatchMode { get; set; }
    /// <summary>
    /// Looks in the global locator collection first and falls back to the stored copy-paste
    /// components. The result is null when neither has a SelectionListModelLocator with that id.
    /// </summary>
    public SelectionListModelLocator? SecondaryLocator => LocatorsCollection.GetItem(SecondaryLocatorId) as SelectionListModelLocator ?? StoredComponents?.OfType<SelectionListModelLocator>().FirstOrDefault(item => item.Id == SecondaryLocatorId);
    [JsonProperty] private string? StoredCrossmatchMapping { get; set; }
    /// <summary>
    /// Returns null when no secondary is configured; otherwise the secondary must exist and be a
    /// SelectionListModelLocator. Lookup order is stored components, then the process's stored
    /// locators, then SecondaryLocator. A secondary may not be this locator and may not have its
    /// own secondary, so crossmatch is only ever one level deep.
    /// </summary>
    private SelectionListModelLocator? ResolveSecondary(IDocumentProcess? process = null)
    {
        if (SecondaryLocatorId == Guid.Empty) return null;
        var item = StoredComponents?.OfType<SelectionListModelLocator>().FirstOrDefault(candidate => candidate.Id == SecondaryLocatorId)
            ?? process?.StoredLocators?.FirstOrDefault(candidate => candidate.Id == SecondaryLocatorId)
            ?? SecondaryLocator;
        if (item is not SelectionListModelLocator locator) throw new InvalidDataException($"Locator '{Name}': select an existing secondary SelectionListModelLocator.");
        if (locator.Id == Id || locator.SecondaryLocatorId != Guid.Empty) throw new InvalidDataException($"Locator '{Name}': secondary locators cannot refer to themselves or have another secondary locator.");
        return locator;
    }
    /// <summary>
    /// Returns null when no secondary is configured, so callers apply the run with a
    /// null-conditional call. The mapping text is read here and handed to the run together with the
    /// already loaded primary snapshot.
    /// </summary>
    public SelectionListCrossmatchRun? CreateCrossmatchRun(ModelSnapshot primary, IDocumentProcess? process,
        IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
    {
        var secondary = ResolveSecondary(process);
        return secondary == null ? null : new SelectionListCrossmatchRun(this, secondary, primary,
            ReadCrossmatchMapping(), process, progress, processId, ct);
    }
    /// <summary>
    /// A mapping frozen by StoreItems takes priority. Otherwise a blank path selects the embedded
    /// mapping, and a missing embedded mapping throws. A non-blank path is resolved against the
    /// project and read from disk on every call.
    /// </summary>
    private string ReadCrossmatchMapping() => StoredCrossmatchMapping
        ?? (string.IsNullOrWhiteSpace(CrossmatchMappingPath)
            ? EmbeddedCrossmatchMapping ?? throw new InvalidDataException($"Locator '{Name}': select a crossmatch mapping file.")
            : File.ReadAllText(ResolvePath(CrossmatchMappingPath)));
    /// <summary>
    /// Lookup order is stored components, then the process's stored locators, then the global
    /// collection through CandidateTypesScriptLocator. A match of any other locator type yields
    /// null.
    /// </summary>
    internal ScriptLocator? ResolveCandidateScript(IDocumentProcess? process) =>
        StoredComponents?.OfType<ScriptLocator>().FirstOrDefault(item => item.Id == CandidateTypesScriptLocatorId)
        ?? (process?.StoredLocators?.FirstOrDefault(l => l.Id == CandidateTypesScriptLocatorId) as ScriptLocator
            ?? CandidateTypesScriptLocator);
    /// <summary>
    /// Parses the mapping against both models' catalogs before freezing it, so an invalid mapping
    /// throws here and StoredCrossmatchMapping keeps its previous value. With no secondary, the
    /// stored mapping is cleared instead.
    /// </summary>
    private void StoreCrossmatchMapping(SelectionListModelLocator? secondaryLocator)
    {
        if (secondaryLocator == null) { StoredCrossmatchMapping = null; return; }
        var mapping = ReadCrossmatchMapping();
        var context = new ModelValidationContext();
        using var primary = new ModelSnapshot(ModelFolder, context);
        using var secondary = new ModelSnapshot(secondaryLocator.ModelFolder, context);
        // Both snapshots share one validation context and are disposed when the method returns.
        // Only the parse's success matters here; its result is discarded.
        CrossmatchMapping.Parse(mapping, primary.CatalogBytes, secondary.CatalogBytes);
        StoredCrossmatchMapping = mapping;
    }
    internal static SelectionListCatalog CatalogCrossmatchRunCatalog(ModelSnapshot model) =>
        JsonSerializer.Deserialize<SelectionListCatalog>(model.CatalogBytes, ModelJson.Options)!;
    /// <summary>
    /// Every assignment rebuilds Fields, adding the five classifier output fields when the id is
    /// non-empty and dropping them when it is empty. Any previous Fields list is replaced.
    /// </summary>
    public Guid ClassifierLocatorId
    {
        get => field;
        set
        {
            field = value;
            Fields = CreateFields(includeClassifier: value != Guid.Empty);
        }
    }
    public OnnxClassifierLocator? ClassifierLocator => LocatorsCollection.GetItem(ClassifierLocatorId) as OnnxClassifierLocator
        ?? StoredComponents?.OfType<OnnxClassifierLocator>().FirstOrDefault(item => item.Id == ClassifierLocatorId);
    private OnnxClassifierLocator? StoredClassifier { get; set; }
    /// <summary>
    /// Returns null when no classifier is linked. Otherwise the lookup order is StoredClassifier,
    /// then the process's stored locators, then ClassifierLocator. Anything that is not an
    /// OnnxClassifierLocator throws.
    /// </summary>
    private OnnxClassifierLocator? ResolveClassifier(IDocumentProcess? process = null)
    {
        if (ClassifierLocatorId == Guid.Empty) return null;
        var item = StoredClassifier ?? process?.StoredLocators?.FirstOrDefault(l => l.Id == ClassifierLocatorId)
            ?? ClassifierLocator;
        return item as OnnxClassifierLocator ?? throw new InvalidDataException("Select an existing ONNX classifier locator for combined classification.");
    }
    /// <summary>
    /// Yields null when no classifier is linked. Callers use that null to skip fusion entirely.
    /// </summary>
    public OnnxClassifierVotes? ExecuteClassifierVotes(List<WorkflowDocument> documents, IProgress<ProgressMessage> progress,
        CancellationToken ct, List<string>? targetText = null, int processId = 0, bool ignorePages = false, string fileCriteria = ".*",
        IDocumentProcess? process = null, bool captureTrainingHistory = false) =>
        ResolveClassifier(process)?.ExecuteForFusion(targetText, documents, processId, progress, ct, ignorePages, fileCriteria, process, captureTrainingHistory);
    /// <summary>
    /// Combines the model's own prediction for one document with the classifier's votes. The result
    /// carries the fused decision, the raw evidence, the binding and the classifier's top result.
    /// </summary>
    private SelectionListFusionEvidence? ApplyClassifier(ModelSnapshot model, ModelPrediction original, WorkflowDocument document,
        OnnxClassifierVotes votes, string textProfile, string documentFingerprint)
    {
        if (votes == null) return null;
        // Hybrid models expose their labels through the matcher; every other method uses the
        // feature classes.
        var svmKeys = PredictionMethod == PredictionMethod.Hybrid ? model.Hybrid.Matcher.Labels : model.Features.Classes;
        var classifierLabels = votes.Labels.Where(label => label != "__unknown__").ToArray();
        // The classifier's labels, without the unknown label, must equal the model's keys as a
        // case-insensitive set and must not repeat. Example: model keys A and B with classifier
        // labels a, b and __unknown__ pass. Labels A, A and B form the same set, but 2 distinct
        // labels against 3 entries make the check throw.
        if (!svmKeys.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(classifierLabels) ||
            classifierLabels.Distinct(StringComparer.OrdinalIgnoreCase).Count() != classifierLabels.Length)
            throw new InvalidDataException("The linked classifier must predict the same process keys as this SelectionList model. Train it with these process labels.");
        // A document without votes gets an empty result list. That makes BertAvailable false and
        // gives every label a confidence of 0.
        votes.Predictions.TryGetValue(document, out var bertResults);
        bertResults ??= [];
        var byLabel = bertResults.ToDictionary(p => p.DocumentType, StringComparer.OrdinalIgnoreCase);
        // Active labels are rewritten to the model's own spelling of each key so later ordinal
        // comparisons match. A label with no case-insensitive match keeps its own spelling.
        var bertActiveLabels = votes.ActiveLabels.Where(label => label != "__unknown__")
            .Select(label => svmKeys.FirstOrDefault(key => key.Equals(label, StringComparison.OrdinalIgnoreCase)) ?? label).ToArray();
        BertFusion.ValidateCoverage(svmKeys, bertActiveLabels);
        // Pairs score labels with scores, falling back to the feature classes when the prediction
        // carries no labels. Zip stops at the shorter list. Example: labels A, B and C with scores
        // 0.7 and 0.2 map only A and B, so C later receives double.MinValue as its base score.
        var baseScores = (original.ScoreLabels ?? model.Features.Classes).Zip(original.Scores).ToDictionary(p => p.First, p => p.Second, StringComparer.Ordinal);
        // The unknown flag is set when the first classifier result is the unknown label.
        var fusionEvidence = new BertFusionEvidence(svmKeys, svmKeys.Select(label => baseScores.GetValueOrDefault(label, double.MinValue)).ToArray(),
            svmKeys.Select(label => byLabel.TryGetValue(label, out var result) ? result.Confidence : 0).ToArray(),
            bertResults.FirstOrDefault()?.DocumentType == "__unknown__")
        {
            SvmAvailable = original.Scores.Length > 0,
            BertAvailable = bertResults.Length > 0,
            BertActiveLabels = bertActiveLabels
        };
        // Describes the pairing of this model, this catalog and the classifier, including both
        // text profiles. The fusion policy loaded from the model root is matched against it.
        var classifierBinding = new BertFusionBinding(
            model.MainPredictionManifestHash, votes.ModelIdentity,
            ModelJson.Hash(model.CatalogBytes), textProfile, votes.TextProfile, svmKeys,
            new BertFusionRecipe(0.50, 60), "unfitted")
        {
            SourceMethod = original.Method,
            BertActiveLabels = bertActiveLabels
        };
        var policy = BertFusionPolicy.Load(ResolvePath(ModelRoot), classifierBinding);
        // Automatic acceptance needs both the locator setting and a policy that is not limited to
        // proposals.
        var combined = BertFusion.Decide(fusionEvidence,
            policy.Binding, policy.VersionId, policy.Acceptance, policy.CalibrationDatasetId, policy.TestDatasetId,
            EnableAutomaticAcceptance && !policy.ProposalsOnly, textProfile, votes.TextProfile);
        // Without base scores the fused result is blanked to Unmatched. The reason records whether
        // classifier votes existed at all.
        if (!fusionEvidence.SvmAvailable)
            combined = combined with { TopThree = [], Scores = [], Score = null, Margin = null, ProcessKey = null, DecisionStatus = "Unmatched", Reason = fusionEvidence.BertAvailable ? "NO_USABLE_BASE_FEATURES" : "NO_USABLE_FEATURES" };
        return new SelectionListFusionEvidence(policy.Binding, fusionEvidence, original, combined, documentFingerprint,
            votes.TextHashes.GetValueOrDefault(document), byLabel.Values.OrderByDescending(p => p.Confidence).FirstOrDefault());
    }
    /// <summary>
    /// Builds the binding for the currently linked classifier from the model files rather than from
    /// votes. It validates the classifier's label contract against the model first and throws when
    /// no classifier is linked.
    /// </summary>
    public BertFusionBinding CurrentClassifierBinding()
    {
        var classifier = ResolveClassifier() ?? throw new InvalidOperationException("Select a classifier locator first.");
        using var model = ModelCache.Acquire(ModelFolder);
        var snapshot = model.Snapshot;
        snapshot.ValidateMethod(PredictionMethod);
        // Native ONNX support is preloaded before the BERT snapshot is opened from the
        // classifier's active model.
        Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx.BertModelSnapshot.PreloadNative();
        using var bert = new Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx.BertModelSnapshot(classifier.ResolvedModelFolder, classifier.ActiveModel);
        var labels = PredictionMethod == PredictionMethod.Hybrid ? snapshot.Hybrid.Matcher.Labels : snapshot.Features.Classes;
        Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx.BertModelContractInspector.ValidateLabels(
            Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx.BertModelContractInspector.InspectActiveModelFolder(bert.Folder), labels);
        return new BertFusionBinding(
            snapshot.MainPredictionManifestHash, bert.ContentIdentity, ModelJson.Hash(snapshot.CatalogBytes),
            TextProfile(), classifier.TextProfile(), labels, new BertFusionRecipe(0.5, 60), "unfitted")
        {
            SourceMethod = PredictionMethod == PredictionMethod.Hybrid ? "hybrid" : "svm",
            BertActiveLabels = bert.ActiveLabels.Where(label => label != "__unknown__")
                .Select(label => labels.FirstOrDefault(key => key.Equals(label, StringComparison.OrdinalIgnoreCase)) ?? label).ToArray()
        };
    }
    /// <summary>
    /// The crossmatch mapping is validated and frozen before the base components are stored. Linked
    /// components are stored afterwards.
    /// </summary>
    public override void StoreItems()
    {
        var secondary = ResolveSecondary();
        StoreCrossmatchMapping(secondary);
        base.StoreItems();
        StoreAfterClassifyScript();
        // The classifier, the candidate-types script locator and the secondary are each stored and
        // added once. Unset ones are skipped by the null check, and ones already in
        // StoredComponents are left alone.
        foreach (var component in new IItemsCopyPaste[] { ClassifierLocator!, CandidateTypesScriptLocator!, secondary! })
            if (component != null && !StoredComponents.Contains(component)) { component.StoreItems(); StoredComponents.Add(component); }
    }
    /// <summary>
    /// Clears the frozen script text, classifier and mapping along with the base stored items.
    /// </summary>
    public override void UnStoreItems()
    {
        base.UnStoreItems();
        UnStoreAfterClassifyScript();
        StoredClassifier = null;
        StoredCrossmatchMapping = null;
    }
    /// <summary>
    /// After a paste, a frozen mapping becomes the embedded mapping and the file path is cleared,
    /// so the pasted locator no longer reads the file.
    /// </summary>
    public override void UpdateFromStored(RulePasteLogic logic)
    {
        base.UpdateFromStored(logic);
        UpdateAfterClassifyScriptFromStored(logic);
        if (StoredCrossmatchMapping != null) { EmbeddedCrossmatchMapping = StoredCrossmatchMapping; CrossmatchMappingPath = null; }
        if (StoredClassifier == null) return;
        // Keep replaces the global classifier with the stored one; other logic adds it as a new
        // global item. The id is then re-pointed, which also rebuilds Fields.
        if (logic == RulePasteLogic.Keep) LocatorsCollection.ReplaceItemGlobal(StoredClassifier);
        else LocatorsCollection.AddItemGlobal(StoredClassifier, logic == RulePasteLogic.Keep);
        ClassifierLocatorId = StoredClassifier.Id;
        StoredClassifier.UpdateFromStored(logic);
    }
    /// <summary>
    /// Exposes the base stored components to JSON under this fixed property name.
    /// </summary>
    [JsonProperty("StoredLocatorComponents")] private List<IItemsCopyPaste>? SerializedComponents { get => StoredComponents; set => StoredComponents = value; }
    public override LocatorTypes LocatorType => LocatorTypes.SelectionListModel;
    public string ModelRoot { get; set; }
    public Guid CandidateTypesScriptLocatorId { get; set; }
    public ScriptLocator? CandidateTypesScriptLocator => LocatorsCollection.GetItem(CandidateTypesScriptLocatorId) as ScriptLocator
        ?? StoredComponents?.OfType<ScriptLocator>().FirstOrDefault(item => item.Id == CandidateTypesScriptLocatorId);
    public string ModelVersion { get; set; } = "active";
    public string CatalogPath { get; set; }
    public string? GoldenSetPath { get; set; }
    public string? GoldenSetTypeFilterRegex { get; set; }
    public string ImportRole { get; set; } = "training";
    public List<ILocatorField> Fields { get; set; } = CreateFields();
    public List<IClassLocatorResult> Results { get; set; } = [];
    public bool EnableAutomaticAcceptance { get; set; }
    public PredictionMethod PredictionMethod { get; set; }
    public WorkProcessRecognitionMode WorkProcessRecognitionMode { get; set; }
    /// <summary>
    /// New locators search all pages, run advanced OCR only when no text exists, and take the first
    /// available OCR result.
    /// </summary>
    public SelectionListModelLocator()
    {
        Region = new Region { SearchablePages = "1-N" };
        LocatorOcrType = LocatorOcrTypes.UseAdvancedIfNoTextExists;
        UseFirstAvailableOcrResult = true;
    }
    /// <summary>
    /// Relative paths are resolved against the project that owns this locator.
    /// </summary>
    public string ResolvePath(string path) => ProjectsCollection.ParseRelativePath(path, ProjectId);
    /// <summary>
    /// Combines the resolved model root with ModelVersion, which defaults to active.
    /// </summary>
    public string ModelFolder => BuilderPaths.Version(ResolvePath(ModelRoot), ModelVersion);
    /// <summary>
    /// Hashes everything that changes the text fed to the model: page range, step, OCR type, the
    /// first-result flag and the non-default OCR settings. Example: with ignorePageRestrictions
    /// true the range becomes 1-N and the step 1. A Region.Step of 0 is raised to 1 by Math.Max.
    /// </summary>
    public string TextProfile(bool ignorePageRestrictions = false)
    {
        // ExistingTextOnly never runs OCR, so its profile is unused. Default OCR settings give
        // none.
        var ocrProfile = "unused";
        if (LocatorOcrType != LocatorOcrTypes.ExistingTextOnly)
        {
            ocrProfile = "none";
            if (OcrSettings is OcrSettings { IsDefault: false } recognition)
            {
                var oldCulture = CultureInfo.CurrentCulture;
                try
                {
                    // The invariant culture makes any culture-formatted values in the saved XML
                    // identical on every machine. The finally block restores the caller's culture
                    // even when saving throws.
                    CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                    var xml = new XmlDocument();
                    ocrProfile = SemanticXml(recognition.OcrEngineSettings?.SaveToXml(xml))
                        + "\n" + SemanticXml(recognition.Region?.SaveToXml(xml))
                        + "\n" + SemanticProfile(recognition.ImageCleanupSettings)
                        + "\n" + SemanticProfile(recognition.ImageCleanupAdvancedSettings);
                }
                finally { CultureInfo.CurrentCulture = oldCulture; }
            }
        }
        return "brateria-content-v2:" + ModelJson.Hash(
            $"brateria-content-v2\n{(ignorePageRestrictions ? "1-N" : Region?.SearchablePages ?? "1-N")}\n{(ignorePageRestrictions ? 1 : Math.Max(1, Region?.Step ?? 1)).ToString(CultureInfo.InvariantCulture)}\n{LocatorOcrType}\n{UseFirstAvailableOcrResult}\n{ocrProfile}");
    }
    /// <summary>
    /// Default profiles contribute none, so they hash the same as absent ones.
    /// </summary>
    private static string SemanticProfile(SettingsProfile? profile) => profile is { IsDefault: false } ? SemanticXml(profile.SaveToXml(new XmlDocument())) : "none";
    /// <summary>
    /// Strips identity data from a freshly saved settings element so only the settings values
    /// affect the hash. Removed are Id, Name and ProjectId children, the same children under typed
    /// elements, and every AssemblyQualifiedName attribute. Two settings objects that differ only
    /// in identity therefore produce equal profiles.
    /// </summary>
    private static string SemanticXml(XmlElement? element)
    {
        if (element == null) return "none";
        // The node list is copied with ToArray before nodes are removed from the tree.
        foreach (XmlNode node in element.SelectNodes("Id | Name | ProjectId | .//*[@AssemblyQualifiedName]/Id | .//*[@AssemblyQualifiedName]/Name | .//*[@AssemblyQualifiedName]/ProjectId")!.Cast<XmlNode>().ToArray())
            node.ParentNode!.RemoveChild(node);
        foreach (XmlAttribute attribute in element.SelectNodes(".//@AssemblyQualifiedName")!.Cast<XmlAttribute>().ToArray())
            attribute.OwnerElement!.RemoveAttributeNode(attribute);
        element.RemoveAttribute("AssemblyQualifiedName");
        // The processor-count setting of this engine element is removed as well.
        if (element.Name == "OcrEngineAbbyySettings")
            element.SelectSingleNode("MaxProcessors")?.ParentNode!.RemoveChild(element.SelectSingleNode("MaxProcessors")!);
        return element.OuterXml;
    }

    /// <summary>Reads document text through the locator's configured OCR region and profile.</summary>
    public string ReadText(WorkflowDocument document, IProgress<ProgressMessage> progress, CancellationToken ct, int processId = 0, IDocumentProcess? docProcess = null, IReadOnlyList<string>? targetText = null, bool ignorePageRestrictions = false) => ModelCatalogMatcher.Text(ReadPages(document, progress, ct, processId, docProcess, targetText, ignorePageRestrictions));

    /// <summary>Reads document pages through the locator's configured OCR region and profile.</summary>
    public IReadOnlyDictionary<int, string> ReadPages(WorkflowDocument document, IProgress<ProgressMessage> progress, CancellationToken ct, int processId = 0, IDocumentProcess? docProcess = null, IReadOnlyList<string>? targetText = null, bool ignorePageRestrictions = false)
    {
        // A temporary SelectionListLocator with copies of this locator's region and OCR settings
        // does the actual page reading.
        var reader = new SelectionListLocator { Region = Region, OcrSettingsId = OcrSettingsId, LocatorOcrType = LocatorOcrType, UseFirstAvailableOcrResult = UseFirstAvailableOcrResult };
        return reader.ReadModelPages(document, targetText, processId, progress, ct, docProcess, ignorePageRestrictions);
    }
    /// <summary>
    /// Classifies the documents that match fileCriteria. The output goes only to Results; both
    /// return paths give null.
    /// </summary>
    public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument>? docs, int processId, IProgress<ProgressMessage> progress,
        CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess? docProcess = null, bool stopOnFirst = false)
    {
        // The classification session scope is entered for this project and locator before the lock
        // is taken and released when the method ends.
        using var classificationSession = SelectionListClassificationSession.Enter(ProjectId, Id);
        Interlocked.CompareExchange(ref executionLock, new(), null);
        lock (executionLock)
        {
        // Results is reset first, so empty or null input leaves an empty list.
        Results = [];
        if (docs == null || docs.Count == 0) return null;
        using var modelLease = ModelCache.Acquire(ModelFolder, message => progress?.Report(new(message, processId, ProgressTypes.Normal)));
        var model = modelLease.Snapshot;
        model.ValidateMethod(PredictionMethod);
        var catalog = JsonSerializer.Deserialize<SelectionListCatalog>(model.CatalogBytes, ModelJson.Options)!;
        var processes = catalog.Processes.ToDictionary(p => p.ProcessKey, StringComparer.Ordinal);
        // A pattern whose match runs longer than 250 ms throws a RegexMatchTimeoutException
        // instead of stalling the run.
        var pattern = new Regex(fileCriteria, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        Dictionary<WorkflowDocument, SelectionListPreparedPrediction>? predictions = null;
        // With a classifier linked, every matching document is read and predicted in a first pass
        // that also records its fingerprint and text profile. The second loop then reuses these
        // instead of reading again.
        if (ClassifierLocatorId != Guid.Empty)
        {
            predictions = [];
            foreach (var document in docs)
            {
                ct.ThrowIfCancellationRequested();
                if (!string.IsNullOrWhiteSpace(document.OriginalFileName) && !pattern.IsMatch(document.OriginalFileName)) continue;
                var allowed = GetCandidateTypeValues(document, targetText, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess);
                var pages = ReadPages(document, progress, ct, processId, docProcess, targetText, ignorePageRestrictions);
                var text = ModelCatalogMatcher.Text(pages);
                var profile = TextProfile(ignorePageRestrictions);
                predictions[document] = new SelectionListPreparedPrediction(model.Predict(text, EnableAutomaticAcceptance, profile, PredictionMethod, pages), allowed, DatasetStore.Fingerprint(text), profile)
                {
                    Pages = WorkProcessRecognitionMode == WorkProcessRecognitionMode.Off ? null : pages
                };
            }
        }
        var classifierSession = CreateClassificationSession(docProcess, progress, processId, ct);
        using var crossmatch = CreateCrossmatchRun(model, docProcess, progress, processId, ct);
        List<IClassLocatorResult> results = [];
        // Computed once for the whole batch; null when no classifier is linked.
        var classifierVotes = ExecuteClassifierVotes(docs, progress, ct, targetText, processId, ignorePageRestrictions, fileCriteria, docProcess);
        foreach (var document in docs)
        {
            ct.ThrowIfCancellationRequested();
            if (!string.IsNullOrWhiteSpace(document.OriginalFileName) && !pattern.IsMatch(document.OriginalFileName)) continue;
            var prepared = predictions?.GetValueOrDefault(document);
            var allowed = prepared?.Allowed
                ?? GetCandidateTypeValues(document, targetText, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess);
            // A prepared prediction with recognition Off carries null pages. AddHierarchy does not
            // read pages in that mode.
            var pages = prepared is null ? ReadPages(document, progress, ct, processId, docProcess, targetText, ignorePageRestrictions) : prepared.Pages;
            var original = prepared?.Prediction ?? model.Predict(ModelCatalogMatcher.Text(pages), EnableAutomaticAcceptance,
                TextProfile(ignorePageRestrictions), PredictionMethod, pages);
            // Votes exist only when a classifier id is set, and then the first pass filled
            // predictions for every document this loop keeps, so prepared is set here.
            SelectionListFusionEvidence? fusion = classifierVotes == null ? null : ApplyClassifier(model, original,
                    document, classifierVotes, prepared.TextProfile, prepared.Fingerprint);
            var result = new SelectionListModelLocatorResult
            {
                Document = document, FileNameFull = document.OriginalFileName ?? document.StoredFullName,
                Prediction = fusion?.Combined ?? original, Fusion = fusion, ClassLabels = fusion?.Combined.ScoreLabels ?? original.ScoreLabels ?? model.Features.Classes,
                CatalogId = catalog.CatalogId, CatalogVersion = catalog.CatalogVersion
            };
            // Candidate types from the script narrow the result to matching catalog processes.
            result.RestrictCandidateTypes(allowed, processes.Keys.ToArray());
            // Each top-three key must exist in the catalog, otherwise the dictionary lookup throws
            // KeyNotFoundException. The same holds for the chosen process key.
            result.ProcessTitles = result.Prediction.TopThree.Select(key => processes[key].Official.Title).ToArray();
            result.ProcessCode = result.Prediction.ProcessKey is null ? null : processes[result.Prediction.ProcessKey].Code;
            AddHierarchy(result, model, processes, pages);
            crossmatch?.Apply(result, targetText, ignorePageRestrictions);
            classifierSession?.Complete(result, catalog);
            results.Add(result);
        }
        Results = results;
        return null;
        }
    }
    /// <summary>
    /// A catalog.json inside the model root takes priority over CatalogPath.
    /// </summary>
    public SelectionListCatalogSnapshot LoadImportCatalog()
    {
        var catalogPath = File.Exists(Path.Combine(ResolvePath(ModelRoot), "catalog.json"))
            ? Path.Combine(ResolvePath(ModelRoot), "catalog.json") : ResolvePath(CatalogPath!);
        return SelectionListCatalogLoader.Load(catalogPath);
    }
    public SelectionListModelLocatorResult ExecuteTestDocument(WorkflowDocument document, ModelSnapshot model, IProgress<ProgressMessage> progress, CancellationToken ct) => ExecuteTestDocument(document, model, progress, ct, null);
    public SelectionListModelLocatorResult ExecuteTestDocument(WorkflowDocument document, ModelSnapshot model,
        IProgress<ProgressMessage> progress, CancellationToken ct, OnnxClassifierVotes? votes)
        => ExecutePreparedTestDocument(document, model, progress, ct, votes, null);
    /// <summary>
    /// Runs the read and predict half of a test on its own, with processId 0 and no file filter.
    /// The fingerprint is computed only when a classifier is linked and is an empty string
    /// otherwise. Unlike Execute, it predicts with diagnostics.
    /// </summary>
    public SelectionListPreparedPrediction PrepareTestDocument(WorkflowDocument document, ModelSnapshot model,
        IProgress<ProgressMessage> progress, CancellationToken ct, IDocumentProcess? documentProcess = null,
        List<string>? targetText = null, bool ignorePageRestrictions = false)
    {
        var allowed = GetCandidateTypeValues(document, targetText, 0, progress, ct, ignorePageRestrictions, ".*", documentProcess);
        var pages = ReadPages(document, progress, ct, 0, documentProcess, targetText, ignorePageRestrictions);
        var text = ModelCatalogMatcher.Text(pages);
        var textProfile = TextProfile(ignorePageRestrictions);
        return new SelectionListPreparedPrediction(model.PredictWithDiagnostics(text, EnableAutomaticAcceptance,
            textProfile, PredictionMethod, pages), allowed,
            ClassifierLocatorId == Guid.Empty ? string.Empty : DatasetStore.Fingerprint(text), textProfile)
        {
            Pages = WorkProcessRecognitionMode == WorkProcessRecognitionMode.Off ? null : pages
        };
    }
    /// <summary>
    /// Each optional input left null is produced here: session, prepared prediction, votes and
    /// crossmatch run. Callers testing many documents can therefore pass shared ones in. The result
    /// is built the same way as in Execute.
    /// </summary>
    public SelectionListModelLocatorResult ExecutePreparedTestDocument(WorkflowDocument document,
        ModelSnapshot model, IProgress<ProgressMessage> progress, CancellationToken ct,
        OnnxClassifierVotes? votes, SelectionListPreparedPrediction? input,
        string? expectedMainProcess = null, string? expectedWorkProcess = null,
        SelectionListClassificationSession? session = null, IDocumentProcess? documentProcess = null,
        SelectionListCrossmatchRun? crossmatch = null, List<string>? targetText = null,
        bool ignorePageRestrictions = false)
    {
        using var classificationSession = SelectionListClassificationSession.Enter(ProjectId, Id);
        session ??= CreateClassificationSession(documentProcess, progress, 0, ct);
        input ??= PrepareTestDocument(document, model, progress, ct, documentProcess, targetText, ignorePageRestrictions);
        var allowed = input.Allowed;
        var pages = input.Pages;
        var original = input.Prediction;
        votes ??= ExecuteClassifierVotes(documents: [document], progress, ct, targetText, 0,
            ignorePageRestrictions, ".*", documentProcess);
        SelectionListFusionEvidence? fusion = votes == null ? null : ApplyClassifier(model, original, document,
            votes, input.TextProfile, input.Fingerprint);
        var catalog = JsonSerializer.Deserialize<SelectionListCatalog>(model.CatalogBytes, ModelJson.Options)!;
        var processes = catalog.Processes.ToDictionary(p => p.ProcessKey, StringComparer.Ordinal);
        var result = new SelectionListModelLocatorResult
        {
            Document = document,
            FileNameFull = document.OriginalFileName ?? document.StoredFullName,
            Prediction = fusion?.Combined ?? original,
            Fusion = fusion,
            ClassLabels = fusion?.Combined.ScoreLabels ?? original.ScoreLabels ?? model.Features.Classes,
            CatalogId = catalog.CatalogId,
            CatalogVersion = catalog.CatalogVersion
        };
        result.RestrictCandidateTypes(allowed, processes.Keys.ToArray());
        result.ProcessTitles = result.Prediction.TopThree.Select(key => processes[key].Official.Title).ToArray();
        result.ProcessCode = result.Prediction.ProcessKey is null ? null : processes[result.Prediction.ProcessKey].Code;
        AddHierarchy(result, model, processes, pages);
        // A crossmatch run created here is owned and disposed by this method; a run passed in is
        // used but not disposed.
        using var ownedCrossmatch = crossmatch == null ? CreateCrossmatchRun(model, documentProcess, progress, 0, ct) : null;
        (crossmatch ?? ownedCrossmatch)?.Apply(result, targetText, ignorePageRestrictions);
        // The work-process comparison runs only without a secondary, with pages kept, and with
        // both expected values given. An Unmatched decision is compared as no suggested process.
        if (SecondaryLocatorId == Guid.Empty && pages is not null && !string.IsNullOrWhiteSpace(expectedMainProcess)
            && !string.IsNullOrWhiteSpace(expectedWorkProcess))
            result.WorkProcessComparison = WorkProcessEvaluation.Compare(model,
                result.DecisionStatus == "Unmatched" ? null : result.SuggestedProcessKey,
                expectedMainProcess, expectedWorkProcess, pages);
        session?.Complete(result, catalog);
        return result;
    }
    /// <summary>
    /// Adds the selection list and main process titles for the suggested key when that key is in
    /// the catalog. It then recognizes work processes when the mode allows.
    /// </summary>
    private void AddHierarchy(SelectionListModelLocatorResult result, ModelSnapshot model,
        IReadOnlyDictionary<string, SelectionListProcess> processes,
        IReadOnlyDictionary<int, string>? pages)
    {
        if (result.SuggestedProcessKey is not null && processes.TryGetValue(result.SuggestedProcessKey, out var suggested))
        {
            result.SuggestedSelectionList = suggested.SelectionListTitle;
            result.SuggestedMainProcess = suggested.Official.Title;
        }
        // Work processes are recognized for each top-three key, or for none when the decision is
        // Unmatched. Without pages this throws. The chosen work process is the one for the
        // suggested key, or Disabled when there is none.
        if (SecondaryLocatorId == Guid.Empty && WorkProcessRecognitionMode != WorkProcessRecognitionMode.Off)
        {
            result.WorkProcesses = (result.DecisionStatus == "Unmatched" ? [] : result.Prediction.TopThree).ToDictionary(key => key,
                key => model.RecognizeWorkProcess(WorkProcessRecognitionMode, key,
                    pages ?? throw new InvalidDataException("Work process recognition requires the frozen document pages.")), StringComparer.Ordinal);
            result.WorkProcess = result.WorkProcesses.GetValueOrDefault(result.SuggestedProcessKey ?? string.Empty)
                ?? WorkProcessRecognition.Disabled;
        }
    }
    /// <summary>
    /// Returns an empty collection when no script is configured. Otherwise it runs the script on
    /// this single document and returns its trimmed, non-blank values, deduplicated and sorted
    /// case-insensitively. Example: values " B", "a", "b" and "" give a and B, because the first
    /// spelling of B is kept.
    /// </summary>
    private IReadOnlyCollection<string> GetCandidateTypeValues(WorkflowDocument document, List<string>? targetText, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions, string fileCriteria, IDocumentProcess? documentProcess)
    {
        if (CandidateTypesScriptLocatorId == Guid.Empty) return [];
        var script = ResolveCandidateScript(documentProcess)
            ?? throw new InvalidOperationException("SelectionListModelLocator: the selected candidate types script locator does not exist or is not a script locator.");
        ct.ThrowIfCancellationRequested();
        List<IAlternative>? alternatives;
        // Cancellation passes through untouched. Any other failure is rethrown with the locator
        // and script names so the message points to the configuration.
        try { alternatives = script.Execute(targetText, [document], processId, progress ?? new ConsoleProgress<ProgressMessage>(_ => { }), ct, ignorePageRestrictions, fileCriteria, documentProcess); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { throw new InvalidOperationException($"Locator '{Name}', candidate types script locator '{script.Name}': {ex.Message}", ex); }
        ct.ThrowIfCancellationRequested();
        return [.. (alternatives ?? [])
            .Select(a => a?.Value?.Trim()).Where(v => !string.IsNullOrWhiteSpace(v)!)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.OrdinalIgnoreCase)];
    }
    /// <summary>
    /// An empty id never matches, so unset references do not count as components.
    /// </summary>
    public override bool HasComponentId(Guid id) => id != Guid.Empty && (base.HasComponentId(id) || CandidateTypesScriptLocatorId == id || ClassifierLocatorId == id
        || SecondaryLocatorId == id);
    public override void ReplaceComponentId(Guid oldId, Guid newId)
    {
        base.ReplaceComponentId(oldId, newId);
        // An empty old id is ignored so unset references stay unset. Replacing the classifier id
        // also rebuilds Fields.
        if (oldId != Guid.Empty && CandidateTypesScriptLocatorId == oldId) CandidateTypesScriptLocatorId = newId;
        if (oldId != Guid.Empty && ClassifierLocatorId == oldId) ClassifierLocatorId = newId;
        if (oldId != Guid.Empty && SecondaryLocatorId == oldId) SecondaryLocatorId = newId;
    }
    public override List<ValidateResult> Validate() => Validate(null);
    /// <summary>
    /// Reports problems as results instead of throwing. Any exception from the model and secondary
    /// checks ends that block and is added as one message. A shared validation context can be
    /// passed in for the snapshots.
    /// </summary>
    internal List<ValidateResult> Validate(ModelValidationContext? validationContext)
    {
        var results = base.Validate();
        if (CandidateTypesScriptLocatorId != Guid.Empty && CandidateTypesScriptLocator == null) results.Add(new("SelectionListModelLocator: the selected candidate types script locator does not exist or is not a script locator."));
        if (ClassifierLocatorId != Guid.Empty)
            try { results.AddRange(ResolveClassifier()!.Validate()); }
            catch (Exception ex) { results.Add(new("SelectionListModelLocator: " + ex.Message)); }
        try
        {
            validationContext ??= new ModelValidationContext();
            using var model = new ModelSnapshot(ModelFolder, validationContext);
            model.ValidateMethod(PredictionMethod);
            if (SecondaryLocatorId == Guid.Empty)
            {
                model.ValidateWorkProcessMode(WorkProcessRecognitionMode);
            }
            else
            {
                // With a secondary, its candidate script, the crossmatch mode and the secondary
                // model's method and work-process mode are checked. Finally the mapping is parsed
                // against both catalogs.
                var secondary = ResolveSecondary()!;
                if (secondary.CandidateTypesScriptLocatorId != Guid.Empty && secondary.ResolveCandidateScript(null) == null)
                    throw new InvalidDataException($"Secondary locator '{secondary.Name}': candidate types script locator is missing.");
                if (!Enum.IsDefined(CrossmatchMode)) throw new InvalidDataException("Invalid crossmatch mode.");
                using var secondaryModel = new ModelSnapshot(secondary.ModelFolder, validationContext);
                secondaryModel.ValidateMethod(secondary.PredictionMethod);
                secondaryModel.ValidateWorkProcessMode(secondary.WorkProcessRecognitionMode);
                CrossmatchMapping.Parse(ReadCrossmatchMapping(), model.CatalogBytes, secondaryModel.CatalogBytes);
            }
        }
        catch (Exception ex) { results.Add(new("SelectionListModelLocator: " + ex.Message)); }
        return results;
    }
    /// <summary>
    /// Writes each setting as a child element, with null as empty text. GUIDs and booleans use
    /// ToString, which LoadFromXml reads back.
    /// </summary>
    public override XmlElement SaveToXml(XmlDocument xml)
    {
        var element = base.SaveToXml(xml);
        foreach (var (name, value) in new (string Name, string? Value)[] {
            ("AfterClassifyScript", AfterClassifyScript), ("ModelRoot", ModelRoot), ("ModelVersion", ModelVersion),
            ("CatalogPath", CatalogPath), ("CandidateTypesScriptLocatorId", CandidateTypesScriptLocatorId.ToString()),
            ("ClassifierLocatorId", ClassifierLocatorId.ToString()), ("SecondaryLocatorId", SecondaryLocatorId.ToString()),
            ("CrossmatchMappingPath", CrossmatchMappingPath), ("CrossmatchMode", CrossmatchMode.ToString()),
            ("EmbeddedCrossmatchMapping", EmbeddedCrossmatchMapping), ("GoldenSetPath", GoldenSetPath),
            ("GoldenSetTypeFilterRegex", GoldenSetTypeFilterRegex),
            ("ImportRole", ImportRole), ("EnableAutomaticAcceptance", EnableAutomaticAcceptance.ToString()),
            ("PredictionMethod", PredictionMethod.ToString()), ("WorkProcessRecognitionMode", WorkProcessRecognitionMode.ToString())
        })
        {
            var child = xml.CreateElement(name);
            child.InnerText = value ?? string.Empty;
            element.AppendChild(child);
        }
        return element;
    }
    public override ISettingsObject LoadFromXml(XmlNode node, bool optional)
    {
        base.LoadFromXml(node, optional);
        AfterClassifyScript = SettingsLoader.LoadString(node, nameof(AfterClassifyScript), true);
        CandidateTypesScriptLocatorId = SettingsLoader.LoadGuid(node, nameof(CandidateTypesScriptLocatorId), true);
        ClassifierLocatorId = SettingsLoader.LoadGuid(node, nameof(ClassifierLocatorId), true);
        SecondaryLocatorId = SettingsLoader.LoadGuid(node, nameof(SecondaryLocatorId), true);
        CrossmatchMappingPath = SettingsLoader.LoadString(node, nameof(CrossmatchMappingPath), true);
        EmbeddedCrossmatchMapping = SettingsLoader.LoadString(node, nameof(EmbeddedCrossmatchMapping), true);
        // An empty embedded mapping is read back as null so ReadCrossmatchMapping does not treat
        // it as a mapping.
        if (string.IsNullOrWhiteSpace(EmbeddedCrossmatchMapping)) EmbeddedCrossmatchMapping = null;
        var rawCrossmatchMode = SettingsLoader.LoadString(node, nameof(CrossmatchMode), true);
        // A blank value defaults to PrimaryOnly. An unknown or undefined name throws.
        CrossmatchMode = string.IsNullOrEmpty(rawCrossmatchMode)
            ? CrossmatchMode.PrimaryOnly
            : (Enum.TryParse(rawCrossmatchMode, out CrossmatchMode mode) && Enum.IsDefined(mode)
                ? mode : throw new InvalidDataException("Invalid crossmatch mode."));
        ModelRoot = SettingsLoader.LoadString(node, nameof(ModelRoot), true);
        ModelVersion = SettingsLoader.LoadString(node, nameof(ModelVersion), true);
        // A blank version falls back to active, as in the property default.
        if (string.IsNullOrWhiteSpace(ModelVersion)) ModelVersion = "active";
        CatalogPath = SettingsLoader.LoadString(node, nameof(CatalogPath), true);
        GoldenSetPath = SettingsLoader.LoadString(node, nameof(GoldenSetPath), true);
        GoldenSetTypeFilterRegex = SettingsLoader.LoadString(node, nameof(GoldenSetTypeFilterRegex), true);
        ImportRole = SettingsLoader.LoadString(node, nameof(ImportRole), true);
        // A role not listed in DatasetStore.Roles, including a missing one, falls back to
        // training.
        if (!DatasetStore.Roles.Contains(ImportRole)) ImportRole = "training";
        // Only a value that bool.TryParse reads as true enables acceptance; blank or malformed
        // text disables it.
        EnableAutomaticAcceptance = bool.TryParse(SettingsLoader.LoadString(node, nameof(EnableAutomaticAcceptance), true), out var enabled) && enabled;
        var rawMethod = SettingsLoader.LoadString(node, nameof(PredictionMethod), true);
        // Blank means Svm. Enum.TryParse also accepts numbers, so the IsDefined check rejects
        // values such as 7 that parse but name no member.
        PredictionMethod = string.IsNullOrWhiteSpace(rawMethod) ? PredictionMethod.Svm
            : (Enum.TryParse(rawMethod, out PredictionMethod method) && Enum.IsDefined(method) ? method : throw new InvalidDataException("Invalid SelectionListModelLocator prediction method."));
        var rawWorkProcessMode = SettingsLoader.LoadString(node, nameof(WorkProcessRecognitionMode), true);
        WorkProcessRecognitionMode = string.IsNullOrWhiteSpace(rawWorkProcessMode) ? WorkProcessRecognitionMode.Off
            : (Enum.TryParse(rawWorkProcessMode, out WorkProcessRecognitionMode workProcessMode) && Enum.IsDefined(workProcessMode)
                ? workProcessMode : throw new InvalidDataException("Invalid work process recognition mode."));
        // Fields follow the loaded classifier id, and results from before the load are discarded.
        Fields = CreateFields(ClassifierLocatorId != Guid.Empty);
        Results = [];
        return this;
    }
    /// <summary>
    /// Builds the output fields with fixed GUIDs so every instance and every reload exposes the
    /// same field ids. Each id is the fixed prefix plus a 12-digit number: the base fields get 1 to
    /// 25, the classifier fields 26 to 30, the hierarchy fields 51 to 64, the extra work-process
    /// and ranking fields 65 to 76, and the crossmatch fields 101 to 107.
    /// </summary>
    private static List<ILocatorField> CreateFields(bool includeClassifier = false)
    {
        var names = new[] { "CatalogId", "CatalogVersion", "ModelId", "ModelVersion", "ProcessKey", "ProcessCode", "ProcessTitle", "SuggestedProcessKey", "SuggestedProcessTitle", "SuggestedProcessKey2", "SuggestedProcessTitle2", "SuggestedProcessKey3", "SuggestedProcessTitle3", "DecisionScore", "ScoreMargin", "DecisionStatus", "DecisionReason", "SuggestedScore2", "SuggestedScore3", "RawScores", "PredictionMethod", "CandidateTypeFilterApplied", "CandidateTypeValueCount", "CandidateTypeCatalogMatchCount", "CandidateTypeModelMatchCount" };
        // Classifier fields are appended after the base fields, so adding them leaves the ids of
        // the base fields unchanged.
        if (includeClassifier) names = [.. names, "BaseSuggestedProcessKey", "ClassifierSuggestedProcessKey", "ClassifierConfidence", "ClassifierAgreement", "FusionPairId"];
        var result = names.Select((name, index) => (ILocatorField)new SelectionListLocatorField
        { Id = new Guid("af9e60a1-ece8-4cfe-a064-" + (index + 1).ToString("D12", CultureInfo.InvariantCulture)), Name = name })
            .ToList();
        result.AddRange(new[] { "SelectionList", "MainProcess", "SuggestedSelectionList", "SuggestedMainProcess",
            "SuggestedWorkProcess", "SuggestedWorkProcessId", "SuggestedWorkProcessKey", "WorkProcessStatus",
            "WorkProcessAlternatives", "WorkProcessScore", "WorkProcessMargin", "WorkProcessReason",
            "WorkProcessTopThree", "WorkProcessMethod" }
            .Select((name, index) => (ILocatorField)new SelectionListLocatorField
            { Id = new Guid("af9e60a1-ece8-4cfe-a064-" + (index + 51).ToString("D12", CultureInfo.InvariantCulture)), Name = name }));
        result.AddRange(new[] { "CrossmatchStatus", "CrossmatchReason", "CrossmatchScore", "CrossmatchMode",
            "CrossmatchPrimaryTopThree", "CrossmatchSecondaryTopThree", "CrossmatchAlternatives" }
            .Select((name, index) => (ILocatorField)new SelectionListLocatorField
            { Id = new Guid("af9e60a1-ece8-4cfe-a064-" + (index + 101).ToString("D12", CultureInfo.InvariantCulture)), Name = name }));
        result.AddRange(new[] { "SuggestedWorkProcess2", "SuggestedWorkProcessId2", "SuggestedWorkProcessKey2", "WorkProcessStatus2", "WorkProcessReason2",
            "SuggestedWorkProcess3", "SuggestedWorkProcessId3", "SuggestedWorkProcessKey3", "WorkProcessStatus3", "WorkProcessReason3", "FullRanking",
            "CrossmatchSecondaryRanking" }
            .Select((name, index) => (ILocatorField)new SelectionListLocatorField
            { Id = new Guid("af9e60a1-ece8-4cfe-a064-" + (index + 65).ToString("D12", CultureInfo.InvariantCulture)), Name = name }));
        return result;
    }
    public string? AfterClassifyScript { get; set; }
    public string? StoredAfterClassifyScript { get; set; }
    public SelectionListClassificationSession CreateClassificationSession(IDocumentProcess? process,
        IProgress<ProgressMessage> progress, int processId, CancellationToken ct) =>
        SelectionListClassificationSession.Load(this, process, progress, processId, ct);
    /// <summary>
    /// Freezes the script's current text so it travels with copied items. A blank script name
    /// leaves the stored text unchanged.
    /// </summary>
    private void StoreAfterClassifyScript()
    {
        if (!string.IsNullOrWhiteSpace(AfterClassifyScript))
            StoredAfterClassifyScript = ScriptHandler.DocumentLoadAndGetText(AfterClassifyScript, ScriptFolder, "", true, true);
    }
    private void UnStoreAfterClassifyScript() => StoredAfterClassifyScript = null;
    /// <summary>
    /// Keep overwrites the script with the frozen text. Other logic adds it as a new script
    /// document and points AfterClassifyScript at the returned name.
    /// </summary>
    private void UpdateAfterClassifyScriptFromStored(RulePasteLogic logic)
    {
        if (string.IsNullOrWhiteSpace(AfterClassifyScript) || StoredAfterClassifyScript == null) return;
        if (logic == RulePasteLogic.Keep) ScriptHandler.OverwriteDocument(ScriptFolder, AfterClassifyScript, StoredAfterClassifyScript);
        else AfterClassifyScript = ScriptHandler.AddDocument(ScriptFolder, AfterClassifyScript, StoredAfterClassifyScript, logic == RulePasteLogic.Keep, true);
    }
}
