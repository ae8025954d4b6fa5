/*
 * Runs an ONNX text classifier over the OCR text of workflow documents. It records a
 * classification decision on each document's single media file and ranked results in Results.
 * Execute gets OCR text through OcrResultProvider and TextOptimizer, takes a pooled classifier
 * session configured from the active model folder's manifests, classifies texts in chunks of 32
 * and maps raw labels to names. With self-learning on, every outcome is stored as a decision, and
 * CreateDecision checks results against the review policy's model version and input recipe. The
 * remaining members persist settings to XML, validate the configuration and track the page-ignore
 * locator as a child component.
 */
using System.Xml;
using Brateria.Enterprise.Activities.Extraction.Helpers;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Activities.Extraction.Settings.Bert;
using Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Routing;
using Brateria.Enterprise.Activities.Recognition.Settings;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

/// <summary>
/// A FormatLocator whose output is the two fields Type and Confidence rather than located text.
/// Every return path of Execute yields null; the outcome is published through Results and the
/// per-media decisions.
/// </summary>
[Serializable]
public class ClassLocator : FormatLocator, IClassLocator
{
    /// <summary>
    /// Only one model type exists. LoadFromXml maps a stored 0 to Onnx, and Execute rejects any
    /// other value.
    /// </summary>
    public enum ClassifierModelTypes
    {
        Onnx = 1
    }

    /// <summary>
    /// Backing field shared by LocatorPageIgnoreId and LocatorPageIgnore; Guid.Empty means no
    /// page-ignore locator.
    /// </summary>
    protected Guid locatorPageIgnoreId;

    public ClassifierModelTypes ClassifierModelType { get; set; } = ClassifierModelTypes.Onnx;

    /// <summary>
    /// Optional resolver that finds a locator by Id; when no handler is attached, LocatorPageIgnore
    /// falls back to LocatorsCollection.GetItem. Because it is static, one handler serves every
    /// ClassLocator instance.
    /// </summary>
    public static event Func<Guid, ILocator> GetLocator;

    public override LocatorTypes LocatorType
    {
        get
        {
            return LocatorTypes.Classifier;
        }
    }

    /// <summary>
    /// The two fields get fixed Ids, so every instance exposes the same Type and Confidence fields.
    /// The default region searches pages "1-2".
    /// </summary>
    public ClassLocator()
    {
        Results = new List<IClassLocatorResult>();
        Fields = new List<ILocatorField> { new ClassLocatorField { Id = new Guid("936FA57E-2DEC-4E16-81A3-89FB40C71BC0"), Name = "Type" }, new ClassLocatorField { Id = new Guid("85A177F8-B14E-4133-AAC9-3F67FDA4CF62"), Name = "Confidence" } };
        Region = new Region { SearchablePages = "1-2" };
    }

    public string ModelFolder { get; set; }

    /// <summary>
    /// Empty when ModelFolder is blank, otherwise ModelFolder/data/incoming/training_data. It is
    /// combined from the stored value, whereas SynchronizeCatalog and GetActiveModelFolder first
    /// resolve ModelFolder against the project.
    /// </summary>
    public string ModelTrainingFolder
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ModelFolder))
            {
                return "";
            }

            return Path.Combine(ModelFolder, "data", "incoming", "training_data");
        }
    }
    /// <summary>
    /// Hashes every setting that shapes the classifier's input text: region pages and step, the
    /// page-ignore locator's XML, the OCR profile Id, the OCR mode, the first-result flag and the
    /// OCR settings XML. CreateDecision compares this value with inputRecipeVersion in the review
    /// policy, so changing any of these settings after training clears MeetsModelGuards. The
    /// constant prefix is part of the hashed string, so changing it changes every fingerprint.
    /// </summary>
    public string GetInputRecipeVersion()
        => ClassificationTrainingExample.Hash(
            $"original-pages-v2|{Region.SearchablePages}|{Region.Step}|{LocatorPageIgnore?.SaveToXml(new XmlDocument()).OuterXml}|{OcrSettingsId}|{LocatorOcrType}|{UseFirstAvailableOcrResult}|{OcrSettings?.SaveToXml(new XmlDocument()).OuterXml}");
    /// <summary>
    /// Writes classification-catalog.json under the resolved model root, with the owning settings
    /// Id and the distinct type names; names are compared case-insensitively and the first spelling
    /// is kept. Nothing happens unless self-learning is on and a model folder is set. A root
    /// already claimed by a different classification settings Id throws, and an identical existing
    /// file is left untouched.
    /// </summary>
    public void SynchronizeCatalog(Guid classificationSettingsId, IEnumerable<DocumentType> types)
    {
        if (!EnableSelfLearning || string.IsNullOrWhiteSpace(ModelFolder)) return;
        var root = ProjectsCollection.ParseRelativePath(ModelFolder, ProjectId);
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "classification-catalog.json");
        var labels = types.Select(type => type.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var body = JsonSerializer.Serialize(new { SchemaVersion = 1, classificationSettingsId, labels });
        if (File.Exists(path))
        {
            using var existing = JsonDocument.Parse(File.ReadAllText(path));
            // GetProperty throws KeyNotFoundException when the existing catalog lacks the Id, and
            // GetGuid throws on a malformed value. Neither exception is caught here.
            if (existing.RootElement.GetProperty("classificationSettingsId").GetGuid() != classificationSettingsId)
                throw new InvalidOperationException("A self-learning model root must belong to one Classification catalog.");
            // The comparison is an exact string match with the freshly serialized body, so any
            // difference, including label order, causes a rewrite.
            if (File.ReadAllText(path) == body) return;
        }
        // Publish atomically so a crash cannot leave a truncated catalog file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, body);
        // The overwriting move replaces the target in one step. The random temp-name suffix keeps
        // concurrent writers from sharing a temp file.
        File.Move(temp, path, true);
    }
    /// <summary>
    /// Name of the model folder to use. With self-learning on and this value blank, the folder name
    /// "active" is used instead.
    /// </summary>
    public string ActiveModel { get; set; }
    public bool EnableSelfLearning { get; set; }
    public List<ILocatorField> Fields { get; set; }
    public List<IClassLocatorResult> Results { get; set; }
    /// <summary>
    /// The setter ignores Guid.Empty, so this property cannot clear the reference. Only the
    /// LocatorPageIgnore setter, given null or an object without an Id, resets it.
    /// </summary>
    public Guid LocatorPageIgnoreId
    {
        get
        {
            return locatorPageIgnoreId;
        }
        set
        {
            if (value != Guid.Empty)
            {
                locatorPageIgnoreId = value;
            }
        }
    }

    /// <summary>
    /// Resolved on every read and never cached. It is null when no Id is set; otherwise it comes
    /// from the static GetLocator handler if one is attached, else from LocatorsCollection.
    /// </summary>
    public ILocator LocatorPageIgnore
    {
        get
        {
            if (locatorPageIgnoreId == Guid.Empty)
            {
                return null;
            }

            if (GetLocator == null)
            {
                return LocatorsCollection.GetItem(locatorPageIgnoreId);
            }

            return GetLocator(locatorPageIgnoreId);
        }
        set
        {
            // An object that is not IGuidIdentified clears the reference instead of keeping the
            // previous one.
            locatorPageIgnoreId = value is IGuidIdentified identified ? identified.Id : Guid.Empty;
        }
    }


    /// <summary>
    /// Resolves ModelFolder against the project, then picks the folder name: "active" when
    /// self-learning is on and ActiveModel is blank, otherwise ActiveModel. ClassBuilderModelLayout
    /// builds the final path, which must exist as a directory. Example: self-learning on,
    /// ActiveModel empty and the folder resolving to X give ResolveActiveModelFolder(X, "active").
    /// A blank part or a missing directory throws, which HasActiveModel turns into false.
    /// </summary>
    private string GetActiveModelFolder()
    {
        string baseFolder = ProjectsCollection.ParseRelativePath(ModelFolder, ProjectId);

        string activeModelFolderName = EnableSelfLearning && string.IsNullOrWhiteSpace(ActiveModel) ? "active" : ActiveModel;

        if (!string.IsNullOrWhiteSpace(baseFolder) && !string.IsNullOrWhiteSpace(activeModelFolderName))
        {
            string currentModelPath = ClassBuilderModelLayout.ResolveActiveModelFolder(baseFolder, activeModelFolderName);
            if (Directory.Exists(currentModelPath))
            {
                return currentModelPath;
            }
        }

        throw new Exception("Active model folder not found");
    }

    /// <summary>
    /// Classifies every document that passes the file-name filter, and resets Results first so it
    /// holds only this run's results. With self-learning on, each document first gets a Disabled
    /// decision that later steps overwrite, so a document skipped by the filter or by the .none
    /// extension keeps Disabled. Exceptions other than cancellation are caught only with
    /// self-learning on; all results are then discarded and every document is marked Failed.
    /// Without self-learning, exceptions reach the caller.
    /// </summary>
    public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> docs, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
    {
        if (ClassifierModelType != ClassifierModelTypes.Onnx)
        {
            throw new InvalidOperationException("ClassLocator only supports ONNX models.");
        }

        progress.Report(new ProgressMessage("Executing classifier locator: " + Name, processId, ProgressTypes.Normal));
        Results = new List<IClassLocatorResult>();
        if (EnableSelfLearning) foreach (var document in docs ?? new List<WorkflowDocument>())
            if (document is not null)
                StoreDecision(document, new ClassificationDecision { LocatorId = Id, Status = ClassificationDecisionStatus.Disabled });
        // If the active folder has no model.onnx, self-learning marks every document
        // ReviewRequired and returns before any OCR runs.
        if (EnableSelfLearning && !HasActiveModel())
        {
            foreach (var document in docs ?? new List<WorkflowDocument>())
                StoreDecision(document, new ClassificationDecision { LocatorId = Id, Status = ClassificationDecisionStatus.ReviewRequired });
            return null;
        }

        if (docs != null)
        {
            // A case-insensitive match anywhere in the file name. The default ".*" accepts every
            // name, and documents with no original file name bypass the filter.
            var fileCriteriaRegex = new Regex(fileCriteria, RegexOptions.IgnoreCase);
            var ocrResultProvider = new OcrResultProvider(processId, progress, ct);
            // The session, model path and lease are declared outside the try so that finally can
            // dispose the lease whichever step fails.
            TextClassifierBertOnnx bertOnnxClassifier = null;
            RetainedResourceCache<TextClassifierBertOnnx>.Lease bertOnnxLease = null;
            string bertOnnxLocalModelPath = null;
            var classificationInputs = new List<(WorkflowDocument Document, string Text)>();
            try
            {
                // Native ONNX libraries and the session are loaded before any OCR, so a missing
                // runtime or model fails before OCR work is spent.
                PreloadOnnxNativeDependencies(progress, processId);
                (bertOnnxClassifier, bertOnnxLocalModelPath, bertOnnxLease) = AcquireBertOnnxClassifier(progress, processId);

                foreach (var doc in docs)
                {
                    if (doc is not null && (string.IsNullOrWhiteSpace(doc.OriginalFileName) || fileCriteriaRegex.IsMatch(doc.OriginalFileName)))
                    {
                        // A document with zero media or several media throws and aborts the whole
                        // run, not only this document. With self-learning on, the catch then marks
                        // every document Failed.
                        if (doc.Media.Count != 1)
                        {
                            throw new Exception("ClassLocator only supports documents with a single media file.");
                        }

                        ct.ThrowIfCancellationRequested();

                        // Documents stored with a .none extension are skipped without a message.
                        // The comparison is case-sensitive, so ".NONE" is not skipped.
                        if (Path.GetExtension(doc.StoredFullName).Equals(".none"))
                        {
                            continue;
                        }

                        // A null result means no OCR text is available under the locator's OCR
                        // mode. It is recorded as missing evidence rather than as a failure.
                        var ocrResult = ocrResultProvider.GetOrGenerateOcrResult(
                doc, OcrSettingsId, OcrSettings,
                LocatorOcrType, UseFirstAvailableOcrResult, docProcess);
                        if (ocrResult is null)
                        {
                            StoreDecision(doc, new ClassificationDecision { LocatorId = Id, Status = ClassificationDecisionStatus.MissingEvidence });
                            if (progress != null)
                            {
                                progress.Report(new ProgressMessage(
            $"Classifier locator '{Name}' did not run for document '{Path.GetFileName(doc.StoredFullName)}' " +
            "because no OCR text result was available. " +
            $"OCR mode: '{EnumHelper.Description(LocatorOcrType)}'. " +
            $"OCR profile: {GetOcrProfileDescription()}.",
                                    processId,
                                    ProgressTypes.Warning));
                            }
                            continue;
                        }

                        // The optimizer's output depends on the same values GetInputRecipeVersion
                        // hashes: the page-ignore locator, the searchable pages and the step. With
                        // self-learning on, original pages are preserved.
                        var textOptimizer = new TextOptimizer
                        {
                            AddPageSeparator = true,
                            Locator = LocatorPageIgnore,
                            Progress = progress,
                            PreserveOriginalPages = EnableSelfLearning
                        };
                        var processedText = textOptimizer.OptimizeText(ocrResult, Region.SearchablePages, Region.Step);

                        // Text that is empty or whitespace after page selection is treated like a
                        // missing OCR result and recorded as missing evidence.
                        if (string.IsNullOrWhiteSpace(processedText))
                        {
                            StoreDecision(doc, new ClassificationDecision { LocatorId = Id, Status = ClassificationDecisionStatus.MissingEvidence });
                            if (progress != null)
                            {
                                progress.Report(new ProgressMessage(
            $"Classifier locator '{Name}' did not run for document '{Path.GetFileName(doc.StoredFullName)}' " +
            "because the OCR result contains no text. " +
            $"OCR mode: '{EnumHelper.Description(LocatorOcrType)}'. " +
            $"OCR profile: {GetOcrProfileDescription()}.",
                                    processId,
                                    ProgressTypes.Warning));
                            }
                            continue;
                        }

                        // Texts are collected first and classified together afterwards, so the
                        // model can process them in batches.
                        classificationInputs.Add((doc, processedText));
                    }
                }

                if (classificationInputs.Count > 0)
                {
                    // Up to 5 labels are kept per document; only the first becomes the stored
                    // decision.
                    ExecuteBertOnnxClassificationBatches(
                        classificationInputs, 5, progress, processId, ct,
                        bertOnnxClassifier, bertOnnxLocalModelPath);
                }
            }
            catch (Exception exception) when (EnableSelfLearning && exception is not OperationCanceledException)
            {
                // Results from chunks that already succeeded are dropped, so no document keeps a
                // result while its decision says Failed.
                Results.Clear();
                foreach (var document in docs.Where(document => document is not null))
                    StoreDecision(document, new ClassificationDecision { LocatorId = Id, Status = ClassificationDecisionStatus.Failed, Failure = exception.Message });
                if (progress is not null)
                    progress.Report(new ProgressMessage("Classifier requires review: " + exception.Message, processId, ProgressTypes.Warning));
            }
            finally
            {
                // Returns the pooled session whether classification succeeded, failed or was
                // cancelled.
                bertOnnxLease?.Dispose();
            }
        }
        return null;
    }

    /// <summary>
    /// Loads the ONNX runtime native libraries. On failure it reports a warning naming the locator,
    /// then rethrows the original exception unchanged.
    /// </summary>
    private void PreloadOnnxNativeDependencies(IProgress<ProgressMessage> progress, int processId)
    {
        try
        {
            OnnxRuntimeNativeLoader.EnsureLoaded();
        }
        catch (Exception exception)
        {
            if (progress is not null)
                progress.Report(new ProgressMessage(
                    $"Classifier locator '{Name}' could not preload ONNX native dependencies before OCR: {exception.Message}",
                    processId,
                    ProgressTypes.Warning));
            throw;
        }
    }

    private string GetOcrProfileDescription()
    {
        SettingsProfile profile = OcrSettings;
        if (profile is OcrSettings ocrSettings)
        {
            return $"'{ocrSettings.Name}' ({EnumHelper.Description(ocrSettings.OcrEngineType)})";
        }

        return profile is null ? "<none>" : $"'{profile.Name}'";
    }

    /// <summary>
    /// Builds the ONNX options from three sources. The active model folder supplies the onnx
    /// subfolder, the benchmark manifest, the calibration temperature and the window strategy.
    /// ClassifierModelSettings from ModelFolder supplies the chunk count, and
    /// BenchmarkInferenceOptions defaults fill anything the manifest lacks. With self-learning on,
    /// a manifest that names a model version causes the whole bundle to be validated first. The
    /// caller owns the returned lease and must dispose it.
    /// </summary>
    private (TextClassifierBertOnnx Classifier, string LocalModelPath,
        RetainedResourceCache<TextClassifierBertOnnx>.Lease Lease) AcquireBertOnnxClassifier(
        IProgress<ProgressMessage> progress, int processId)
    {
        string activeModelFolder = GetActiveModelFolder();
        var modelSettings = ClassifierModelSettings.LoadFrom(ModelFolder);
        string localModelPath = Path.Combine(activeModelFolder, "onnx");
        var benchmarkOptions = LoadBenchmarkInferenceOptions(activeModelFolder);
        if (EnableSelfLearning && !string.IsNullOrWhiteSpace(benchmarkOptions.ModelVersion))
            ClassificationModelBundle.Validate(activeModelFolder);
        // InferenceChunks falls back to 1 when the model settings hold zero or a negative count.
        var onnxOptions = new TextClassifierOnnxOptions
        {
            LocalModelPath = localModelPath,
            ModelVersion = benchmarkOptions.ModelVersion,
            VerboseLogging = false,
            InferenceBatchSize = benchmarkOptions.InferenceBatchSize,
            InferenceChunks = modelSettings.InferenceChunks > 0 ? modelSettings.InferenceChunks : 1,
            BestT = LoadBestT(activeModelFolder),
            WindowStrategy = LoadWindowStrategy(activeModelFolder),
            Cleanup = benchmarkOptions.Cleanup,
            ChunkTokens = benchmarkOptions.ChunkTokens,
            ChunkOverlap = benchmarkOptions.ChunkOverlap,
            DocumentPooling = benchmarkOptions.DocumentPooling,
            FirstWindowWeight = benchmarkOptions.FirstWindowWeight,
            ActiveLabels = benchmarkOptions.ActiveLabels,
            UnknownStrategy = benchmarkOptions.UnknownStrategy,
            UsePerTypeThresholds = benchmarkOptions.UsePerTypeThresholds,
            UseMarginThresholds = benchmarkOptions.UseMarginThresholds,
            UseErrorGuard = benchmarkOptions.UseErrorGuard,
            GlobalThreshold = benchmarkOptions.GlobalThreshold,
            PerLabelThresholds = benchmarkOptions.PerLabelThresholds,
            GlobalMarginThreshold = benchmarkOptions.GlobalMarginThreshold,
            PerLabelMarginThresholds = benchmarkOptions.PerLabelMarginThresholds,
            PerLabelErrorGuardThresholds = benchmarkOptions.PerLabelErrorGuardThresholds,
            EnergyThreshold = benchmarkOptions.EnergyThreshold
        };
        var lease = BertOnnxSessionPool.Acquire(onnxOptions, progress, processId);
        // The classifier is the lease's resource, so it may be used only until the lease is
        // disposed.
        return (lease.Resource, localModelPath, lease);
    }

    /// <summary>
    /// Splits the inputs into chunks of 32, the last possibly shorter (70 documents give 32, 32 and
    /// 6), and classifies each chunk in one call. Results are matched back to documents by
    /// position, so the classifier must return one result list per input, in input order. If
    /// anything in a chunk fails, each of its documents is retried alone. A document that still
    /// fails is reported and, with self-learning on, marked Failed, while the other documents
    /// continue.
    /// </summary>
    private void ExecuteBertOnnxClassificationBatches(
        IReadOnlyList<(WorkflowDocument Document, string Text)> documents,
        int topN,
        IProgress<ProgressMessage> progress,
        int processId,
        CancellationToken cancellationToken,
        TextClassifierBertOnnx classifier,
        string localModelPath)
    {
        if (classifier is null || string.IsNullOrWhiteSpace(localModelPath))
        {
            throw new InvalidOperationException("The shared ONNX classifier session was not initialized.");
        }
        const int batchSize = 32;

        foreach (var batch in documents.Chunk(batchSize))
        {
            // Cancellation is checked outside the try blocks, so it escapes instead of triggering
            // the per-document fallback.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var classificationResults = classifier.ClassifyTexts(
                    batch.Select(item => item.Text).ToArray(), progress, processId);

                // Each label is mapped to its display name, and only the top N are kept per
                // document.
                var mappedResults = classificationResults.Select(result =>
                    MapOnnxClassificationResults(
                        result,
                        localModelPath,
                        topN,
                        classifier.ModelVersion)).ToArray();

                for (int index = 0; index < batch.Length; index++)
                {
                    AddClassificationResults(batch[index].Document, mappedResults[index]);
                }
            }
            catch (Exception batchException)
            {
                // A failed batch falls back to per-document classification
                // rather than failing the complete locator execution.
                if (progress != null)
                {
                    progress.Report(new ProgressMessage(
                        $"Batched ONNX classification failed ({batchException.Message}); retrying the {batch.Length} documents individually.",
                        processId,
                        ProgressTypes.Normal));
                }

                foreach (var item in batch)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        var singleResults = ExecuteBertOnnxClassificationTopN(
                            item.Text, topN, progress, processId, classifier, localModelPath);
                        AddClassificationResults(item.Document, singleResults);
                    }
                    catch (Exception documentException)
                    {
                        if (EnableSelfLearning)
                            StoreDecision(item.Document, new ClassificationDecision { LocatorId = Id, Status = ClassificationDecisionStatus.Failed, Failure = documentException.Message });
                        if (progress != null)
                        {
                            progress.Report(new ProgressMessage(
                                $"Classification failed for document '{item.Document.StoredFullName}': {documentException.Message}",
                                processId,
                                ProgressTypes.Warning));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Single-document path used by the fallback, with the same session check and result mapping as
    /// the chunked path.
    /// </summary>
    private List<ClassificationResult> ExecuteBertOnnxClassificationTopN(
        string text,
        int topN,
        IProgress<ProgressMessage> progress,
        int processId,
        TextClassifierBertOnnx classifier,
        string localModelPath)
    {
        if (classifier is null || string.IsNullOrWhiteSpace(localModelPath))
        {
            throw new InvalidOperationException("The shared ONNX classifier session was not initialized.");
        }
        var classificationResults = classifier.ClassifyText(text, progress, processId);
        return MapOnnxClassificationResults(
            classificationResults, localModelPath, topN, classifier.ModelVersion);
    }

    /// <summary>
    /// Takes the first topN entries in the order the classifier returned them, so the ranking is
    /// the classifier's own. Each label passes through MapLabelToName, and every result is stamped
    /// with the session's model version.
    /// </summary>
    private List<ClassificationResult> MapOnnxClassificationResults(
        IReadOnlyList<ClassificationResultOnnx> classificationResults,
        string localModelPath,
        int topN,
        string modelVersion)
    {
        return classificationResults.Take(topN).Select(result => new ClassificationResult
        {
            TrainedModelVersion = modelVersion,
            DocumentType = MapLabelToName(localModelPath, result.DocumentType),
            Confidence = result.Confidence,
            IsConfident = result.IsConfident,
            DecisionScore = result.DecisionScore,
            Threshold = result.Threshold,
            ThresholdKind = result.ThresholdKind
        }).ToList();
    }

    /// <summary>
    /// Appends one Results entry per ranked result, but stores only the first as the document's
    /// decision, replacing any earlier decision of this locator. Confidence in Results is scaled to
    /// percent and rounded to two places: 0.87654 becomes 87.65. An empty list adds nothing and
    /// leaves the previous decision, such as Disabled, in place.
    /// </summary>
    private void AddClassificationResults(
        WorkflowDocument document,
        IEnumerable<ClassificationResult> classificationResults)
    {
        bool primaryDecisionStored = false;
        foreach (var classificationResult in classificationResults)
        {
            var decision = CreateDecision(classificationResult);
            if (!primaryDecisionStored)
                StoreDecision(document, decision);
            primaryDecisionStored = true;
            Results.Add(new ClassLocatorResult
            {
                Decision = decision,
                Type = classificationResult.DocumentType,
                Confidence = Math.Round(classificationResult.Confidence * 100, 2),
                IsConfident = classificationResult.IsConfident,
                DecisionScore = classificationResult.DecisionScore,
                Threshold = classificationResult.Threshold,
                ThresholdKind = classificationResult.ThresholdKind,
                Document = document,
                FileNameFull = document.StoredFullName
            });
        }
    }

    /// <summary>
    /// True only when model.onnx exists in the onnx subfolder of the active model folder. A missing
    /// folder makes GetActiveModelFolder throw, and that counts as no model.
    /// </summary>
    private bool HasActiveModel()
    {
        try { return File.Exists(Path.Combine(GetActiveModelFolder(), "onnx", "model.onnx")); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Starts from an Accepted decision carrying the result's label, confidence, threshold and
    /// guard flag. With self-learning on and a review-policy.json in the active folder, the policy
    /// can clear MeetsModelGuards and set Failure. This happens when its model version differs from
    /// the one that produced the result, or when its input recipe fingerprint differs from
    /// GetInputRecipeVersion. A label entry in the policy replaces the threshold and may add a risk
    /// certificate. Status stays Accepted throughout; the flag and Failure carry the verdict.
    /// </summary>
    private ClassificationDecision CreateDecision(ClassificationResult result)
    {
        var decision = new ClassificationDecision
        {
            LocatorId = Id,
            Status = ClassificationDecisionStatus.Accepted,
            SuggestedLabel = result.DocumentType,
            Confidence = result.Confidence,
            Threshold = result.Threshold,
            MeetsModelGuards = result.IsConfident,
            ModelVersion = result.TrainedModelVersion ?? ActiveModel
        };
        if (!EnableSelfLearning) return decision;
        var policyPath = Path.Combine(GetActiveModelFolder(), "review-policy.json");
        if (!File.Exists(policyPath)) return decision;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(policyPath));
            var root = document.RootElement;
            var activeModelVersion = root.GetProperty("modelVersion").GetString();
            // Returns early with the result's own version kept, so the policy's thresholds and
            // certificate are never applied to a result from another model version.
            if (activeModelVersion != result.TrainedModelVersion)
            {
                decision.MeetsModelGuards = false;
                decision.Failure = "Model changed during inference; review is required.";
                return decision;
            }
            decision.ModelVersion = activeModelVersion;
            decision.PolicyVersion = root.GetProperty("policyVersion").GetString();
            decision.InputRecipeVersion = root.GetProperty("inputRecipeVersion").GetString();
            if (decision.InputRecipeVersion != GetInputRecipeVersion())
            {
                decision.MeetsModelGuards = false;
                decision.Failure = "The locator input settings differ from the trained input contract.";
            }
            var labelToken = root.GetProperty("labels");
            // The lookup uses the mapped display name, and JSON property names here are matched
            // case-sensitively.
            if (labelToken.TryGetProperty(result.DocumentType, out var label))
            {
                // Replaces the model's threshold even with null when the policy holds no numeric
                // threshold for this label.
                decision.Threshold = ReadNullableDouble(label, "threshold");
                if (label.TryGetProperty("certificate", out var certificateToken))
                {
                    // Web defaults read camelCase property names without regard to case.
                    decision.Certificate = JsonSerializer.Deserialize<ClassificationRiskCertificate>(
                        certificateToken.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
                }
            }
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or IOException)
        {
            decision.Certificate = null;
            decision.Failure = "Invalid review policy: " + exception.Message;
        }
        return decision;
    }

    /// <summary>
    /// Decisions are stored on the document's first media file. Entries with this locator's Id are
    /// removed before adding, so each locator keeps at most one entry there. Null documents and
    /// documents without media are ignored. The stored confidence is in percent and not rounded:
    /// 0.9 becomes 90.
    /// </summary>
    private void StoreDecision(WorkflowDocument document, ClassificationDecision decision)
    {
        var working = document?.Media.FirstOrDefault();
        if (working is null) return;
        working.ClassifierResults ??= new List<ClassifierResult>();
        working.ClassifierResults.RemoveAll(result => result.LocatorId == Id);
        working.ClassifierResults.Add(new ClassifierResult
        {
            LocatorId = Id,
            MediaFileName = working.FileName,
            Decision = decision,
            DocumentType = decision.SuggestedLabel,
            Confidence = decision.Confidence * 100
        });
    }

    /// <summary>
    /// Inference settings read from benchmark-manifest.json. The initializers are what a model runs
    /// with when the manifest or a key is missing. The threshold dictionaries ignore label case and
    /// map a label to null when its manifest value is not a number.
    /// </summary>
    private sealed class BenchmarkInferenceOptions
    {
        public string ModelVersion { get; set; }
        public string Cleanup { get; set; } = "Legacy";
        public int ChunkTokens { get; set; } = 510;
        public int ChunkOverlap { get; set; }
        public string UnknownStrategy { get; set; } = "Legacy";
        public int InferenceBatchSize { get; set; } = 8;
        public string DocumentPooling { get; set; } = "MeanLogits";
        public double FirstWindowWeight { get; set; } = 2.0;
        public HashSet<string> ActiveLabels { get; set; }
        public bool UsePerTypeThresholds { get; set; }
        public bool UseMarginThresholds { get; set; }
        public bool UseErrorGuard { get; set; }
        public double? GlobalThreshold { get; set; }
        public Dictionary<string, double?> PerLabelThresholds { get; } = new(StringComparer.OrdinalIgnoreCase);
        public double? GlobalMarginThreshold { get; set; }
        public Dictionary<string, double?> PerLabelMarginThresholds { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, double?> PerLabelErrorGuardThresholds { get; } = new(StringComparer.OrdinalIgnoreCase);
        public double? EnergyThreshold { get; set; }
    }

    /// <summary>
    /// Returns the calibration temperature. A numeric top-level temperature wins, then
    /// evaluation.metrics.best_T is used. A missing manifest, unreadable JSON or a non-numeric
    /// best_T all give 1.0.
    /// </summary>
    private static double LoadBestT(string modelFolder)
    {
        try
        {
            string configPath = ClassBuilderModelLayout.ResolveManifestPath(modelFolder);
            if (configPath is null) return 1.0;

            string json = File.ReadAllText(configPath);
            using var jdoc = JsonDocument.Parse(json);
            var root = jdoc.RootElement;

            if (root.TryGetProperty("temperature", out var tElement) && tElement.ValueKind == JsonValueKind.Number)
            {
                return tElement.GetDouble();
            }

            // Fallback: evaluation.metrics.best_T
            if (root.TryGetProperty("evaluation", out var eval)
                && eval.TryGetProperty("metrics", out var metrics)
                && metrics.TryGetProperty("best_T", out var bestT))
            {
                return bestT.GetDouble();
            }
        }
        catch (Exception) { /* ignore missing config/t */ }

        // Default is 1.0 since the model natively returns uncalibrated probabilities.
        return 1.0;
    }

    /// <summary>
    /// Reads recipe.windowStrategy from benchmark-manifest.json. Absence, a non-string value or a
    /// parse failure gives LegacyChunks.
    /// </summary>
    private static string LoadWindowStrategy(string modelFolder)
    {
        try
        {
            string manifestPath = Path.Combine(modelFolder, "benchmark-manifest.json");
            if (!File.Exists(manifestPath)) return "LegacyChunks";

            string json = File.ReadAllText(manifestPath);
            using var jdoc = JsonDocument.Parse(json);
            if (jdoc.RootElement.TryGetProperty("recipe", out var recipe)
                && recipe.TryGetProperty("windowStrategy", out var ws)
                && ws.ValueKind == JsonValueKind.String)
            {
                return ws.GetString() ?? "LegacyChunks";
            }
        }
        catch (Exception) { /* pre-certification models intentionally use chunks */ }
        return "LegacyChunks";
    }

    /// <summary>
    /// Reads the benchmark recipe and thresholds of a model folder.
    /// </summary>
    private static BenchmarkInferenceOptions LoadBenchmarkInferenceOptions(string modelFolder)
    {
        // Any exception, such as a non-integer chunkTokens, abandons the rest of the parse but
        // keeps the values read before it. The returned options can therefore come partly from the
        // manifest and partly from defaults.
        var options = new BenchmarkInferenceOptions();
        try
        {
            string manifestPath = Path.Combine(modelFolder, "benchmark-manifest.json");
            if (!File.Exists(manifestPath)) return options;
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var root = document.RootElement;
            // A modelVersion here makes AcquireBertOnnxClassifier validate the bundle under
            // self-learning. GetString throws for values that are neither strings nor null.
            if (root.TryGetProperty("modelVersion", out var version)) options.ModelVersion = version.GetString();
            // Non-string and blank entries are dropped, and duplicates collapse regardless of
            // case.
            if (root.TryGetProperty("activeLabels", out var active) && active.ValueKind == JsonValueKind.Array)
                options.ActiveLabels = active.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.String)
                    .Select(value => value.GetString()).Where(value => !string.IsNullOrWhiteSpace(value)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("recipe", out var recipe))
            {
                if (recipe.TryGetProperty("cleanup", out var cleanup)) options.Cleanup = cleanup.GetString() ?? "Legacy";
                if (recipe.TryGetProperty("chunkTokens", out var tokens)) options.ChunkTokens = tokens.GetInt32();
                if (recipe.TryGetProperty("chunkOverlap", out var overlap)) options.ChunkOverlap = overlap.GetInt32();
                if (recipe.TryGetProperty("unknownStrategy", out var unknown) && unknown.ValueKind == JsonValueKind.String)
                    options.UnknownStrategy = unknown.GetString() ?? "Legacy";
                if (recipe.TryGetProperty("usePerTypeThresholds", out var perTypes)
                    && perTypes.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    options.UsePerTypeThresholds = perTypes.GetBoolean();
                if (recipe.TryGetProperty("useMarginThresholds", out var margins)
                    && margins.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    options.UseMarginThresholds = margins.GetBoolean();
                if (recipe.TryGetProperty("useErrorGuard", out var guard)
                    && guard.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    options.UseErrorGuard = guard.GetBoolean();
                // Batch size is clamped to 1..64, so 0 becomes 1 and 100 becomes 64. A value that
                // is not an Int32 leaves the default of 8.
                if (recipe.TryGetProperty("inferenceBatchSize", out var batchSize) && batchSize.TryGetInt32(out var recipeBatchSize))
                    options.InferenceBatchSize = Math.Clamp(recipeBatchSize, 1, 64);
                if (recipe.TryGetProperty("documentPooling", out var pooling) && pooling.ValueKind == JsonValueKind.String)
                    options.DocumentPooling = pooling.GetString() ?? "MeanLogits";
                if (recipe.TryGetProperty("firstWindowWeight", out var firstWeight) && firstWeight.ValueKind == JsonValueKind.Number)
                    options.FirstWindowWeight = firstWeight.GetDouble();
            }
            // A missing or non-numeric top-level threshold becomes null.
            options.GlobalThreshold = ReadNullableDouble(root, "globalThreshold");
            options.GlobalMarginThreshold = ReadNullableDouble(root, "globalMarginThreshold");
            options.EnergyThreshold = ReadNullableDouble(root, "energyThreshold");
            // A later entry overwrites an earlier one with the same name, including names that
            // differ only in case, because the dictionaries ignore case.
            if (root.TryGetProperty("perLabelThresholds", out var thresholds) && thresholds.ValueKind == JsonValueKind.Object)
                foreach (var property in thresholds.EnumerateObject()) options.PerLabelThresholds[property.Name] = property.Value.ValueKind == JsonValueKind.Number ? property.Value.GetDouble() : null;
            if (root.TryGetProperty("perLabelMarginThresholds", out var marginThresholds) && marginThresholds.ValueKind == JsonValueKind.Object)
                foreach (var property in marginThresholds.EnumerateObject()) options.PerLabelMarginThresholds[property.Name] = property.Value.ValueKind == JsonValueKind.Number ? property.Value.GetDouble() : null;
            if (root.TryGetProperty("perLabelErrorGuardThresholds", out var guards) && guards.ValueKind == JsonValueKind.Object)
                foreach (var property in guards.EnumerateObject()) options.PerLabelErrorGuardThresholds[property.Name] = property.Value.ValueKind == JsonValueKind.Number ? property.Value.GetDouble() : null;
        }
        catch (Exception) { /* old bundles keep scalar-T inference */ }
        return options;
    }

    /// <summary>
    /// Null when the property is absent or not a JSON number; a numeric string does not count.
    /// </summary>
    private static double? ReadNullableDouble(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble() : null;
    }

    /// <summary>
    /// Only labels starting with LABEL_ (in any case) are looked up. LABEL_3 reads id2label["3"]
    /// from config.json in the given folder, which Execute passes as the onnx subfolder. An unknown
    /// id, a missing file or a parse error returns the label unchanged.
    /// </summary>
    private string MapLabelToName(string modelFolder, string label)
    {
        if (!label.StartsWith("LABEL_", StringComparison.OrdinalIgnoreCase))
        {
            return label;
        }

        try
        {
            string id = label.Substring(6);
            string configPath = Path.Combine(modelFolder, "config.json");
            if (File.Exists(configPath))
            {
                string configContent = File.ReadAllText(configPath);
                using var jdoc = JsonDocument.Parse(configContent);
                var root = jdoc.RootElement;
                if (root.TryGetProperty("id2label", out var id2LabelElement))
                {
                    if (id2LabelElement.TryGetProperty(id, out var nameElement))
                    {
                        return nameElement.GetString();
                    }
                }
            }
        }
        catch (Exception) { }
        return label;
    }


    /// <summary>
    /// Writes this locator's own settings after the base element. ClassifierModelType is stored as
    /// its integer value and LocatorPageIgnoreId as a Guid string.
    /// </summary>
    public override XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement xnMain = base.SaveToXml(xml);

        XmlElement xnTemp = xml.CreateElement("ModelFolder");
        xnTemp.InnerText = ModelFolder;
        xnMain.AppendChild(xnTemp);

        xnTemp = xml.CreateElement("EnableSelfLearning");
        xnTemp.InnerText = EnableSelfLearning.ToString();
        xnMain.AppendChild(xnTemp);

        xnTemp = xml.CreateElement("ActiveModel");
        xnTemp.InnerText = ActiveModel;
        xnMain.AppendChild(xnTemp);

        xnTemp = xml.CreateElement("ClassifierModelType");
        xnTemp.InnerText = ((int)ClassifierModelType).ToString();
        xnMain.AppendChild(xnTemp);

        xnTemp = xml.CreateElement("LocatorPageIgnoreId");
        xnTemp.InnerText = LocatorPageIgnoreId.ToString();
        xnMain.AppendChild(xnTemp);
        return xnMain;
    }

    /// <summary>
    /// EnableSelfLearning and ClassifierModelType are always read as optional, whatever the caller
    /// passes. A stored 0 becomes Onnx; other integers are cast as they are, and Execute rejects
    /// any value that is not Onnx.
    /// </summary>
    public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);
        ModelFolder = SettingsLoader.LoadString(xnMain, "ModelFolder", optional);
        EnableSelfLearning = SettingsLoader.LoadBoolean(xnMain, "EnableSelfLearning", true);
        ActiveModel = SettingsLoader.LoadString(xnMain, "ActiveModel", optional);
        int classifierModelType = SettingsLoader.LoadInteger(xnMain, "ClassifierModelType", true);
        ClassifierModelType = classifierModelType == 0 ? ClassifierModelTypes.Onnx : (ClassifierModelTypes)classifierModelType;
        // Assigned through the property setter, so an empty Guid keeps the current reference
        // rather than clearing it.
        LocatorPageIgnoreId = SettingsLoader.LoadGuid(xnMain, "LocatorPageIgnoreId", optional);
        return this;
    }

    /// <summary>
    /// Adds errors to the base results for an unresolvable model path and for an OCR profile that
    /// does not match the OCR mode. It also reports a missing active model folder or a failing
    /// contract inspection, but checks these only when self-learning is off or a model already
    /// exists. An unknown OCR mode throws instead of being reported.
    /// </summary>
    public override List<ValidateResult> Validate()
    {
        var lstResults= base.Validate();
        var modelPath = ProjectsCollection.ParseRelativePath(ModelFolder, ProjectId);

        if (string.IsNullOrWhiteSpace(modelPath))
        {
            lstResults.Add(new ValidateResult("Model path not set"));
        }
        // Runtime training may promote a new complete model later. A fresh
        // model may still be unavailable and its valid records stay on the
        // review path, so only an existing model is strictly contracted here.
        else if (!EnableSelfLearning || HasActiveModel())
        {
            // Same folder-name rule as GetActiveModelFolder.
            string activeModelFolderName = EnableSelfLearning && string.IsNullOrWhiteSpace(ActiveModel) ? "active" : ActiveModel;
            if (string.IsNullOrWhiteSpace(activeModelFolderName) || !Directory.Exists(ClassBuilderModelLayout.ResolveActiveModelFolder(modelPath, activeModelFolderName)))
            {
                lstResults.Add(new ValidateResult("Active model not set selected or cannot be accessed"));
            }
            try { ClassLocatorModelContractInspector.Inspect(this); }
            catch (Exception exception) { lstResults.Add(new ValidateResult(exception.Message)); }
        }

        switch (LocatorOcrType)
        {
            case LocatorOcrTypes.AlwaysUseAbbyy:
            case LocatorOcrTypes.UseAdvancedIfNoTextExists:
                // The profile must be a non-default OcrSettings with the Abbyy engine; any other
                // profile, including none, is reported.
                if (OcrSettings is not OcrSettings { IsDefault: false, OcrEngineType: OcrEngineTypes.Abbyy })
                {
                    lstResults.Add(new ValidateResult($"Locator ocr type " +
                                                      $"{LocatorOcrType} requires a profile with Ocr engine 'Advanced engine'"));
                }
                break;
            case LocatorOcrTypes.ExistingTextOnly:
                if (OcrSettings is not OcrSettings { IsDefault: false, OcrEngineType: OcrEngineTypes.ExistingText })
                {
                    lstResults.Add(new ValidateResult($"Locator ocr type " +
                                                      $"{LocatorOcrType} requires a profile with Ocr engine 'Existing text only'"));
                }
                break;
            default:
                throw new Exception("Unknown locator ocr type: " + LocatorOcrType);
        }

        return lstResults;
    }

    
    /// <summary>
    /// Yields the base components first, then each field's child components in field order.
    /// Enumeration is lazy, so Fields is read only when the sequence is iterated.
    /// </summary>
    public override IEnumerable<IItemsCopyPaste> GetChildComponents()
    {
        foreach (var component in base.GetChildComponents())
        {
            yield return component;
        }

        foreach (var component in Fields)
        {
            foreach (var field in component.GetChildComponents())
            {
                yield return field;
            }
        }
        
    }
    /// <summary>
    /// Adds the resolved page-ignore locator to StoredComponents and lets it store its own items.
    /// Each use of the property resolves the locator again through GetLocator or
    /// LocatorsCollection.
    /// </summary>
    public override void StoreItems()
    {
        base.StoreItems();

        
        if (LocatorPageIgnore != null)
        {
            StoredComponents.Add(LocatorPageIgnore as BaseLocator);
            LocatorPageIgnore.StoreItems();
        }
    }

    /// <summary>
    /// Each field unstores its items after the base class has done so.
    /// </summary>
    public override void UnStoreItems()
    {
        base.UnStoreItems();
        foreach (var field in Fields)
        {
            field.UnStoreItems();
        }
    }

    

    /// <summary>
    /// The page-ignore locator's Id also counts as a component Id, so references to that locator
    /// are detected.
    /// </summary>
    public override bool HasComponentId(Guid id)
    {
        if (base.HasComponentId(id))
        {
            return true;
        }

        if (LocatorPageIgnoreId == id)
        {
            return true;
        }

        return false;
    }
    /// <summary>
    /// Replacing with Guid.Empty leaves the old Id in place, because the property setter ignores
    /// empty values.
    /// </summary>
    public override void ReplaceComponentId(Guid oldId, Guid newId)
    {
        base.ReplaceComponentId(oldId, newId);

        if (LocatorPageIgnoreId == oldId)
        {
            LocatorPageIgnoreId = newId;
        }
    }

    /// <summary>
    /// Returns the directory of the executing assembly. The path goes through a URI so that escaped
    /// characters such as %20 are decoded.
    /// </summary>
    public string GetAssemblyDirectory()
    {
        string codeBase = System.Reflection.Assembly.GetExecutingAssembly().Location;
        UriBuilder uri = new UriBuilder(new Uri(codeBase));
        string path = Uri.UnescapeDataString(uri.Path);
        return Path.GetDirectoryName(path);
    }
}
