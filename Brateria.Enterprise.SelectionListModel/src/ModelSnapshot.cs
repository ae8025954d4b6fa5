/*
 * Loads a model folder, checks the manifest's schema, metadata and per-file hashes, then builds
 * the TF-IDF featurizer, catalog matchers, an optional hybrid ranker and an ONNX inference session
 * from the verified bytes. Prediction turns text into a feature vector, scores it with the
 * session, optionally reranks the scores with page evidence through the hybrid ranker, and then
 * decides automatic acceptance from manifest flags, the text profile and the acceptance
 * thresholds. Work-process recognition goes to a lazily built catalog matcher or to the ranked
 * rules matcher, depending on the mode. ModelValidationContext caches catalog matchers keyed by
 * the hash of their bytes.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Brateria.Enterprise.SelectionListModel;

/// <summary>Parses SelectionListBuilder model v1–v4 and performs inference without Python or shell commands.</summary>
public sealed class ModelSnapshot : IDisposable
{
    /// <summary>
    /// Files every schema needs; schema-dependent files are added to a copy in the constructor, so
    /// this shared set is never changed.
    /// </summary>
    static readonly HashSet<string> RequiredFiles = new(["model.onnx", "tfidf.json", "catalog.json", "acceptance.json", "weights.npz"]);
    private readonly InferenceSession session;
    /// <summary>
    /// Built only on first access to WorkProcesses, so instances that never use catalog recognition
    /// skip parsing the matching catalog.
    /// </summary>
    private readonly Lazy<WorkProcessCatalogMatcher> workProcesses;
    public ModelManifest Manifest { get; }
    public AcceptancePolicy Acceptance { get; }
    public TextFeatures Features { get; }
    public byte[] CatalogBytes { get; }
    public string ManifestHash { get; }
    /// <summary>
    /// Equals ManifestHash unless the manifest embeds a work-process main manifest, in which case
    /// it is the hash of that embedded manifest.
    /// </summary>
    public string MainPredictionManifestHash { get; }
    public HybridRanker? Hybrid { get; }
    public WorkProcessCatalogMatcher WorkProcesses => workProcesses.Value;
    public RankedWorkProcessMatcher? RankedWorkProcesses { get; }

    public ModelSnapshot(string folder) : this(folder, null)
    {
    }

    public ModelSnapshot(string folder, ModelValidationContext? validationContext)
    {
        var manifestPath = Path.Combine(folder, "manifest.json");
        var manifestBytes = File.ReadAllBytes(manifestPath);
        ManifestHash = ModelJson.Hash(manifestBytes);
        Manifest = JsonSerializer.Deserialize<ModelManifest>(manifestBytes, ModelJson.Options) ?? throw new InvalidDataException("INVALID_MANIFEST");
        MainPredictionManifestHash = ManifestHash;
        if (Manifest.WorkProcessMainManifest is not null)
        {
            // The embedded main manifest must equal this manifest once both have the version id,
            // the work-process fields and the rules file entry stripped, and a rules hash must be
            // present.
            if (Manifest.WorkProcessRulesSha256 is null || !JsonNode.DeepEquals(MainManifestNode(manifestBytes), MainManifestNode(Manifest.WorkProcessMainManifest)))
                throw new InvalidDataException("WORK_RULES_CHANGED_MAIN_MODEL");
            MainPredictionManifestHash = ModelJson.Hash(Manifest.WorkProcessMainManifest);
        }

        var requiredFiles = new HashSet<string>(RequiredFiles);
        if (Manifest.WorkProcessRulesSha256 is not null) requiredFiles.Add("work-process-rules.json");
        if (Manifest.Schema is 2 or 3 or 4) requiredFiles.UnionWith(["hybrid.json", "matching-catalog.json"]);
        if (Manifest.Schema == 4) requiredFiles.Add("additional-signals.json");
        // The listed files must match exactly, so an extra or a missing entry fails; for example,
        // schema 4 with work-process rules needs exactly nine entries.
        var filesMatchSchema = Manifest.Schema is 1 or 2 or 3 or 4 && requiredFiles.SetEquals(Manifest.Files.Keys);
        // Schemas 2–4 must declare "hybrid" and schema 1 must declare "svm"; schema 3, and schema
        // 4 with a source version, must also name the SVM model and the source version and carry a
        // 64-character source manifest hash.
        var hasInvalidManifestMetadata =
            !filesMatchSchema ||
            Manifest.PredictionMethod != (Manifest.Schema is 2 or 3 or 4 ? "hybrid" : "svm") ||
            (Manifest.Schema == 4 && string.IsNullOrWhiteSpace(Manifest.SvmModelId)) ||
            ((Manifest.Schema == 3 || (Manifest.Schema == 4 && Manifest.SourceVersionId is not null)) &&
                (string.IsNullOrWhiteSpace(Manifest.SvmModelId) ||
                 string.IsNullOrWhiteSpace(Manifest.SourceVersionId) ||
                 Manifest.SourceManifestSha256?.Length != 64)) ||
            string.IsNullOrWhiteSpace(Manifest.VersionId) ||
            string.IsNullOrWhiteSpace(Manifest.TextProfile);
        if (hasInvalidManifestMetadata)
        {
            throw new InvalidDataException("INVALID_MANIFEST");
        }
        var files = new Dictionary<string, byte[]>();
        foreach (var file in requiredFiles)
        {
            var path = Path.Combine(folder, file);
            // The size is checked before reading, capping each file at 512 MiB.
            if (new FileInfo(path).Length > 512L * 1048576L) throw new InvalidDataException("MODEL_FILE_TOO_LARGE");
            var bytes = File.ReadAllBytes(path);
            // The hex hash comparison ignores case, so upper- or lower-case digits in the manifest
            // both pass.
            if (!StringComparer.OrdinalIgnoreCase.Equals(ModelJson.Hash(bytes), Manifest.Files[file])) throw new InvalidDataException("MODEL_CHECKSUM_MISMATCH");
            files[file] = bytes;
        }
        // Re-hashing the manifest after all files are read detects a manifest replaced mid-load,
        // which would otherwise pair old checks with new files.
        if (ModelJson.Hash(File.ReadAllBytes(manifestPath)) != ManifestHash) throw new IOException("MODEL_CHANGED_DURING_LOAD");
        Acceptance = JsonSerializer.Deserialize<AcceptancePolicy>(files["acceptance.json"], ModelJson.Options)!;
        Acceptance.Validate(Manifest);
        Features = new TextFeatures(files["tfidf.json"]);
        // For schemas 3 and 4, the featurizer and the ONNX metadata are checked against
        // SvmModelId; for the other schemas, against ModelId.
        var expectedModelId = Manifest.Schema is 3 or 4 ? Manifest.SvmModelId! : Manifest.ModelId;
        // At least two distinct classes are required, because PredictCore reads the second-best
        // score to compute the margin.
        if (Features.ModelId != expectedModelId || Features.Classes.Length < 2 ||
            Features.Classes.Distinct().Count() != Features.Classes.Length)
            throw new InvalidDataException("INVALID_MODEL_CLASSES");
        CatalogBytes = files["catalog.json"];
        if (Manifest.WorkProcessRulesSha256 is not null)
        {
            // The rules hash must equal the rules file's entry in Files, whose bytes were already
            // verified against that entry above.
            if (Manifest.WorkProcessRulesSha256 != Manifest.Files["work-process-rules.json"])
                throw new InvalidDataException("WORK_PROCESS_RULES_CHECKSUM_MISMATCH");
            RankedWorkProcesses = new RankedWorkProcessMatcher(files["work-process-rules.json"], CatalogBytes);
        }

        // Without matching-catalog.json (schema 1), matching falls back to catalog.json.
        workProcesses = new Lazy<WorkProcessCatalogMatcher>(() => new WorkProcessCatalogMatcher(files.GetValueOrDefault("matching-catalog.json") ?? CatalogBytes, CatalogBytes));
        using var catalog = JsonDocument.Parse(CatalogBytes);
        // Property matches names case-insensitively and takes the first match; a missing key makes
        // First throw.
        var processes = Property(catalog.RootElement, "processes").EnumerateArray()
            .Select(p => Property(p, "processKey").GetString()!).ToHashSet(StringComparer.Ordinal);
        // Every classifier class must be a catalog process; for hybrid schemas the matching
        // catalog's labels must also equal the process set exactly.
        if (Features.Classes.Any(c => !processes.Contains(c))) throw new InvalidDataException("PROCESS_OUTSIDE_CATALOG");
        if (Manifest.Schema is 2 or 3 or 4)
        {
            Hybrid = new HybridRanker(files["hybrid.json"], files["matching-catalog.json"], Manifest.ModelId, Features.Classes, files.GetValueOrDefault("additional-signals.json"), validationContext);
            if (!processes.SetEquals(Hybrid.Matcher.Labels)) throw new InvalidDataException("MATCHING_CATALOG_LABEL_MISMATCH");
        }
        OrtEnv.Instance().DisableTelemetryEvents();
        using var options = new SessionOptions { IntraOpNumThreads = 4, InterOpNumThreads = 1 };
        session = new InferenceSession(files["model.onnx"], options);
        // A metadata mismatch or a missing key throws out of the constructor, so Dispose would
        // never run; the session is disposed here instead.
        try
        {
            expectedModelId = Manifest.Schema is 3 or 4 ? Manifest.SvmModelId! : Manifest.ModelId;
            // The ONNX custom metadata must name the expected model and the hash of these tfidf
            // bytes, the input must be a 2-D double tensor of width Features.Size, and the output
            // width must equal the class count.
            if (session.ModelMetadata.CustomMetadataMap["source_model_id"] != expectedModelId ||
                session.ModelMetadata.CustomMetadataMap["tfidf_sha256"] != ModelJson.Hash(files["tfidf.json"]) ||
                session.InputMetadata["features"].ElementType != typeof(double) ||
                session.InputMetadata["features"].Dimensions.Length != 2 || session.InputMetadata["features"].Dimensions[1] != Features.Size ||
                session.OutputMetadata["scores"].Dimensions[1] != Features.Classes.Length)
                throw new InvalidDataException("MODEL_PREPROCESSOR_MISMATCH");
        }
        catch { session.Dispose(); throw; }
    }

    /// <summary>
    /// Returns the manifest JSON without versionId, the work-process fields and the rules file
    /// entry, so two manifests that differ only there compare equal; a null root throws
    /// INVALID_MAIN_MANIFEST.
    /// </summary>
    internal static JsonNode MainManifestNode(byte[] bytes) => JsonNode.Parse(bytes)?.AsObject() is not { } root
        ? throw new InvalidDataException("INVALID_MAIN_MANIFEST")
        : new Func<JsonObject>(() =>
    {
        foreach (var property in new[] { "versionId", "workProcessRulesSha256", "workProcessSourceVersionId", "workProcessMainManifest" }) root.Remove(property);
        root["files"]?.AsObject().Remove("work-process-rules.json");
        return root;
    })();

    static JsonElement Property(JsonElement root, string name) =>
        root.EnumerateObject().First(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// Runs a one-row batch, so the vector length must equal Features.Size; the result must hold
    /// one finite score per class.
    /// </summary>
    public double[] Scores(double[] vector)
    {
        using var input = OrtValue.CreateTensorValueFromMemory(vector, [1, Features.Size]);
        using var options = new RunOptions();
        using var output = session.Run(options, new Dictionary<string, OrtValue> { ["features"] = input }, ["scores"]);
        var scores = output[0].GetTensorDataAsSpan<double>().ToArray();
        if (scores.Length != Features.Classes.Length || scores.Any(s => !double.IsFinite(s))) throw new InvalidDataException("INVALID_MODEL_SCORES");
        return scores;
    }

    public void ValidateMethod(PredictionMethod method)
    {
        // IsDefined rejects values cast from integers outside the enum.
        if (!Enum.IsDefined(method)) throw new InvalidDataException("INVALID_PREDICTION_METHOD");
        if (method == PredictionMethod.Hybrid && Hybrid is null)
            throw new InvalidDataException("This version has no hybrid model. Train a version with catalog matching in SelectionListBuilder, or select SVM only.");
    }

    public void ValidateWorkProcessMode(WorkProcessRecognitionMode mode)
    {
        if (!Enum.IsDefined(mode)) throw new InvalidDataException("INVALID_WORK_PROCESS_MODE");
        if (mode == WorkProcessRecognitionMode.RankedCatalog && RankedWorkProcesses is null)
            throw new InvalidDataException("This version has no ranked work process rules. In Builder, select this version and choose Update work process rules — preserve main model.");
    }

    public WorkProcessRecognition RecognizeWorkProcess(
        WorkProcessRecognitionMode mode,
        string parent,
        IReadOnlyDictionary<int, string> pages)
    {
        // Any defined mode other than Off and Catalog takes the ranked branch, which relies on
        // this check having ensured RankedWorkProcesses is not null.
        ValidateWorkProcessMode(mode);
        return mode switch
        {
            WorkProcessRecognitionMode.Off => WorkProcessRecognition.Disabled,
            WorkProcessRecognitionMode.Catalog => WorkProcesses.Recognize(parent, pages),
            _ => RankedWorkProcesses!.Recognize(parent, pages),
        };
    }

    public ModelPrediction Predict(string text, bool enableAutomaticAcceptance, string textProfile,
        PredictionMethod method = PredictionMethod.Svm, IReadOnlyDictionary<int, string>? pages = null) =>
        PredictCore(text, enableAutomaticAcceptance, textProfile, method, pages, diagnostics: false);

    public ModelPrediction PredictWithDiagnostics(string text, bool enableAutomaticAcceptance, string textProfile,
        PredictionMethod method, IReadOnlyDictionary<int, string>? pages) =>
        PredictCore(text, enableAutomaticAcceptance, textProfile, method, pages, diagnostics: true);

    private ModelPrediction PredictCore(string text, bool enableAutomaticAcceptance, string textProfile,
        PredictionMethod method, IReadOnlyDictionary<int, string>? pages, bool diagnostics)
    {
        ValidateMethod(method);
        var predictionMethod = method == PredictionMethod.Hybrid ? "hybrid" : "svm";
        // Hybrid ranking and diagnostics both need pages whose joined text equals the SVM input
        // text, so the page evidence and the features describe the same document.
        if ((method == PredictionMethod.Hybrid || diagnostics) &&
            (pages is null || ModelCatalogMatcher.Text(pages) != text))
            throw new InvalidDataException("Hybrid inference requires physical pages matching the SVM text.");
        var features = Features.Transform(text);
        // With diagnostics, evidence is built even for SVM-only requests, so the diagnostic can
        // show the hybrid ranking next to the SVM scores.
        var matchDiagnostics = diagnostics ? Hybrid?.Matcher.MatchWithDiagnostics(pages!) : null;
        var evidence = Hybrid is not null && (method == PredictionMethod.Hybrid || diagnostics)
            ? diagnostics
                ? Hybrid.EnrichWithDiagnostics(matchDiagnostics!.Evidence, pages!)
                : Hybrid.Enrich(Hybrid.Matcher.Match(pages!), pages!)
            : null;
        // An all-zero vector returns Unmatched with NO_USABLE_FEATURES before the session runs.
        if (!features.Any(x => x != 0))
        {
            var prediction = new ModelPrediction(
                null,
                Array.Empty<string>(),
                Array.Empty<double>(),
                null,
                null,
                "Unmatched",
                "NO_USABLE_FEATURES",
                Manifest.ModelId,
                Manifest.VersionId)
            {
                Method = predictionMethod,
            };
            prediction.Diagnostics = diagnostics
                ? new ModelPredictionDiagnostic(Features.Classes, Array.Empty<double>(), null, matchDiagnostics!, 0)
                    { AdditionalSignals = evidence?.AdditionalSignals }
                : null;
            return prediction;
        }
        var scores = Scores(features);
        var labels = Features.Classes;
        // For an SVM request with diagnostics, the ranking feeds only the diagnostic; labels and
        // scores stay the SVM ones.
        var rankingResult = Hybrid is not null && (method == PredictionMethod.Hybrid || diagnostics)
            ? Hybrid.Rank(labels, scores, evidence)
            : null;
        var modelDiagnostics = diagnostics
            ? new ModelPredictionDiagnostic(labels, scores, rankingResult, matchDiagnostics!,
                features.Count(v => v != 0)) { AdditionalSignals = evidence?.AdditionalSignals }
            : null;
        if (method == PredictionMethod.Hybrid)
        {
            // The hybrid ranking can reorder labels, so ScoreLabels later returns the label order
            // that matches these scores.
            labels = rankingResult!.Labels!;
            scores = rankingResult.Scores!;
        }
        // Sorts by descending score and breaks ties by the lower index; scores [0.2, 0.7, 0.7]
        // give order [1, 2, 0], best 0.7, margin 0.
        var order = Enumerable.Range(0, scores.Length).OrderByDescending(i => scores[i]).ThenBy(i => i).ToArray();
        var best = scores[order[0]];
        var margin = best - scores[order[1]];
        var methodMatches = predictionMethod == Manifest.PredictionMethod;
        // Reports the first failing check, in this order: review-only, method mismatch, text
        // profile, certification, thresholds.
        var acceptanceReason = !enableAutomaticAcceptance || !Manifest.AllowAutomaticAcceptance
            ? "REVIEW_ONLY"
            : !methodMatches
                ? "ACCEPTANCE_METHOD_MISMATCH"
            : textProfile != Manifest.TextProfile
                ? "TEXT_PROFILE_MISMATCH"
                : !Acceptance.Certified
                    ? Acceptance.Reason
                    : best < Acceptance.MinimumScore || margin < Acceptance.MinimumMargin
                        ? "BELOW_ACCEPTANCE_THRESHOLD"
                        : "CERTIFIED_MATCH";
        // This mirrors the CERTIFIED_MATCH branch above, so both must change together.
        var accepted = methodMatches && enableAutomaticAcceptance && Manifest.AllowAutomaticAcceptance &&
            textProfile == Manifest.TextProfile && Acceptance.Certified &&
            best >= Acceptance.MinimumScore && margin >= Acceptance.MinimumMargin;
        // Returns up to three top labels; the best label is set only when the prediction is
        // accepted.
        return new ModelPrediction(accepted ? labels[order[0]] : null,
            order.Take(3).Select(i => labels[i]).ToArray(), scores, best, margin,
            accepted ? "AutoMatch" : "Review", acceptanceReason,
            Manifest.ModelId, Manifest.VersionId)
        { Method = predictionMethod, ScoreLabels = labels, Diagnostics = modelDiagnostics };
    }

    public void Dispose() => session.Dispose();
}

/// <summary>Reuses validated physical-page catalogs across the rows of one validation run.</summary>
public sealed class ModelValidationContext
{
    /// <summary>
    /// Keyed by content hash so identical catalog bytes share one matcher; every matcher built here
    /// shares the single regex cache.
    /// </summary>
    private readonly Dictionary<string, ModelCatalogMatcher> catalogs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Regex> contextRegexes = new(StringComparer.Ordinal);

    internal ModelCatalogMatcher GetCatalogMatcher(byte[] bytes)
    {
        var hash = ModelJson.Hash(bytes);
        if (!catalogs.TryGetValue(hash, out var matcher))
        {
            matcher = new ModelCatalogMatcher(bytes, contextRegexes);
            catalogs.Add(hash, matcher);
        }
        return matcher;
    }
}
