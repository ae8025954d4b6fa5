/*
 * Wraps a replay passive-aggressive classifier with feature extraction, a local catalog scorer and
 * two per-label confidence calibrators, and persists all of it as a gzip JSON snapshot. Every text
 * becomes a PreparedDocument: word and word-plus-character features and catalog scores, plus
 * layout variants when the layout has spatial text. ApplyFeedback keeps a history of labelled
 * prepared documents, one per Id, and retrains the classifier over it. Save writes the classifier
 * state, the calibrator observations and the history's features. Load rebuilds a model from the
 * first snapshot that reads and validates, restoring the history without the original text.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brateria.Enterprise.ContentMatching;

/// <summary>
/// File-system freshness of the newest primary snapshot; None when there is no snapshot.
/// </summary>
public sealed record AdaptiveLexicalSnapshotStamp(string Path, long Length, long LastWriteTicks)
{
    /// <summary>
    /// Empty path, zero length and zero ticks; records compare by value, so any stamp with these
    /// three values equals None.
    /// </summary>
    public static AdaptiveLexicalSnapshotStamp None { get; } = new(string.Empty, 0, 0);
}

/// <summary>
/// One reviewed document with its confirmed label.
/// </summary>
public sealed record AdaptiveLexicalTrainingDocument(
    string Id,
    string Path,
    string Label,
    string Text,
    LayoutDocument? Layout = null);

/// <summary>
/// The text features of one learned document, kept in the snapshot so later feedback can replay
/// the history without the original text.
/// </summary>
public sealed record AdaptiveLexicalTrainingFeatures(
    string Id,
    string Path,
    string Label,
    IReadOnlyList<SparseFeature> Words,
    IReadOnlyList<SparseFeature> WordsAndCharacters,
    double[] CatalogScores);

/// <summary>
/// The layout features of one learned document, stored beside its text features when the
/// document had spatial words.
/// </summary>
public sealed record AdaptiveLexicalReplayFeatures(
    string Id,
    IReadOnlyList<SparseFeature> Words,
    IReadOnlyList<SparseFeature> WordsAndCharacters,
    double[] CatalogScores);

/// <summary>
/// A ranking with the calibrated decision for its top label.
/// </summary>
public sealed record AdaptiveLexicalPrediction(LexicalPrediction Prediction, ConfidenceDecision ConfidenceDecision);

/// <summary>
/// Online lexical document-type model: a layout-aware replay passive-aggressive classifier over
/// hashed word, character and layout features, with per-type confidence calibration for the
/// lexical and the fused decision. It learns from reviewed feedback and persists as a snapshot.
/// </summary>
public sealed class AdaptiveLexicalModel
{
    /// <summary>
    /// Load accepts a snapshot only when its manifest carries exactly this number.
    /// </summary>
    public const int SchemaVersion = 1;

    private readonly string[] _labels;
    private readonly string _catalogHash;
    private readonly LocalCatalog _catalog;
    private readonly LexicalFeatureOptions _featureOptions;
    private readonly LexicalFeatureExtractor _extractor;
    private readonly bool _logTraining;
    private readonly ReplayPassiveAggressiveClassifier _classifier;
    private readonly PerTypeConfidenceCalibrator _calibrator;
    private readonly PerTypeConfidenceCalibrator _fusionCalibrator;
    /// <summary>
    /// Labelled documents learned so far, at most one per Id, with the most recently updated last;
    /// every training pass replays all of them, and Save stores their features.
    /// </summary>
    private readonly List<PreparedDocument> _history = [];

    /// <summary>
    /// Live-use constructor: the classifier learns with updateEpochs passes, no averaging and
    /// layout features; null calibration options are handed on to the calibrators.
    /// </summary>
    public AdaptiveLexicalModel(
        IReadOnlyList<string> labels,
        string? catalogPath,
        ThresholdCalibrationOptions? amiCalibrationOptions = null,
        ThresholdCalibrationOptions? fusionCalibrationOptions = null,
        int updateEpochs = 10,
        double aggressiveness = 0.5,
        bool logTraining = false,
        LexicalFeatureOptions? featureOptions = null)
        : this(labels, catalogPath, amiCalibrationOptions, fusionCalibrationOptions, logTraining, featureOptions,
            new ReplayPassiveAggressiveClassifier(labels, trackAverage: false, epochs: updateEpochs, useLayout: true, aggressiveness: aggressiveness))
    {
    }

    /// <summary>
    /// Variant with class weighting, no calibration options and no training log.
    /// </summary>
    public AdaptiveLexicalModel(
        IReadOnlyList<string> labels,
        string? catalogPath,
        double aggressiveness,
        int trainingEpochs,
        bool classWeighted,
        LexicalFeatureOptions? featureOptions)
        : this(labels, catalogPath, null, null, false, featureOptions,
            new ReplayPassiveAggressiveClassifier(labels, trackAverage: false, epochs: trainingEpochs, useLayout: true, aggressiveness: aggressiveness, classWeighted: classWeighted))
    {
    }

    private AdaptiveLexicalModel(
        IReadOnlyList<string> labels,
        string? catalogPath,
        ThresholdCalibrationOptions? amiCalibrationOptions,
        ThresholdCalibrationOptions? fusionCalibrationOptions,
        bool logTraining,
        LexicalFeatureOptions? featureOptions,
        ReplayPassiveAggressiveClassifier classifier)
    {
        ArgumentNullException.ThrowIfNull(labels);
        // Fewer than two labels is rejected before the catalog or calibrators are built.
        if (labels.Count < 2)
        {
            throw new ArgumentException("An adaptive lexical model needs at least two labels.", nameof(labels));
        }

        // Copied, so later changes to the caller's list leave the model's labels as they were.
        _labels = labels.ToArray();
        _featureOptions = featureOptions ?? new LexicalFeatureOptions();
        _extractor = new LexicalFeatureExtractor(_featureOptions);
        _catalog = LocalCatalog.Load(_labels, catalogPath);
        // The manifest records the catalog file's SHA-256 as lowercase hex; with no path or no
        // file it records an empty string.
        _catalogHash = !string.IsNullOrWhiteSpace(catalogPath) && File.Exists(catalogPath)
            ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(catalogPath))).ToLowerInvariant()
            : string.Empty;
        _logTraining = logTraining;
        _classifier = classifier;
        _calibrator = new PerTypeConfidenceCalibrator(_labels, amiCalibrationOptions);
        _fusionCalibrator = new PerTypeConfidenceCalibrator(_labels, fusionCalibrationOptions);
    }

    public IReadOnlyList<string> Labels => _labels;

    /// <summary>
    /// The lexical backend name the content matcher reports, e.g. "replay-pa10-word-char-layout".
    /// </summary>
    public string Algorithm => $"replay-pa{_classifier.Epochs}-word-char-layout";

    public int TrainingDocumentCount => _classifier.TrainedDocuments;

    public static AdaptiveLexicalModel Load(
        string folder,
        string? catalogPath,
        int? updateEpochs = null,
        double? aggressiveness = null,
        bool logTraining = false,
        LexicalFeatureOptions? featureOptions = null)
    {
        // Kept so the final error carries the cause from the last candidate that failed.
        Exception? lastFailure = null;
        // Primary snapshots come first, then the explicit backups.
        foreach (var candidate in AdaptiveLexicalModelStorage.GetLoadCandidates(folder))
        {
            try
            {
                // The first candidate that reads and validates wins; only I/O, invalid-data and
                // JSON failures move on to the next candidate, and other exceptions escape.
                return FromSnapshot(ReadSnapshot(candidate), catalogPath, updateEpochs, aggressiveness, logTraining, featureOptions);
            }
            catch (Exception failure) when (failure is IOException or InvalidDataException or JsonException)
            {
                lastFailure = failure;
            }
        }

        // Also reached when there are no candidates at all, then with no inner exception.
        throw new InvalidDataException($"No usable adaptive lexical snapshot in '{folder}'.", lastFailure);
    }

    public AdaptiveLexicalPrediction Predict(string id, string path, string text, LayoutDocument? layout)
    {
        // The text is prepared without a label and is not added to the history, so prediction
        // never changes the model.
        var prediction = _classifier.Predict(Prepare(id, path, null, text, layout));
        // The lexical calibrator judges the top label's confidence; the fusion calibrator is used
        // only through DecideFusionConfidence.
        return new AdaptiveLexicalPrediction(prediction, DecideConfidence(prediction.PredictedLabel, prediction.Confidence));
    }

    public ConfidenceDecision DecideConfidence(string predictedLabel, double confidence) =>
        _calibrator.Decide(predictedLabel, confidence);

    public ConfidenceDecision DecideFusionConfidence(string predictedLabel, double confidence) =>
        _fusionCalibrator.Decide(predictedLabel, confidence);

    public PredictionReliabilitySnapshot GetLexicalReliability(string predictedLabel, double zScore) =>
        _calibrator.GetReliabilitySnapshot(predictedLabel, zScore);

    public void ObservePredictions(IEnumerable<ConfidenceObservation> observations) =>
        _calibrator.Observe(observations);

    public void ObserveFusionPredictions(IEnumerable<ConfidenceObservation> observations) =>
        _fusionCalibrator.Observe(observations);

    /// <summary>
    /// Learns the reviewed documents: each is added to the history (replacing an earlier entry with
    /// the same Id) and the classifier replays the whole history. Returns the learning time.
    /// </summary>
    public TimeSpan ApplyFeedback(IReadOnlyList<AdaptiveLexicalTrainingDocument> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);
        var stopwatch = Stopwatch.StartNew();
        var latest = new List<PreparedDocument>(documents.Count);
        foreach (var document in documents)
        {
            // A label must match a model label exactly, with ordinal, case-sensitive comparison;
            // an unknown label throws ArgumentException.
            var label = _labels.FirstOrDefault(item => item.Equals(document.Label, StringComparison.Ordinal))
                ?? throw new ArgumentException($"Unknown adaptive lexical label '{document.Label}'.", nameof(documents));
            var prepared = Prepare(document.Id, document.Path, label, document.Text, document.Layout);
            // A reviewed Id replaces its earlier entry with the newest label and text. The same Id
            // twice in one batch leaves only the later one in the history, but both in latest.
            _history.RemoveAll(item => item.Id.Equals(prepared.Id, StringComparison.Ordinal));
            _history.Add(prepared);
            latest.Add(prepared);
        }

        // An empty batch trains nothing and only reports the elapsed time.
        if (latest.Count > 0)
        {
            _classifier.Train(_history, latest);
        }

        stopwatch.Stop();
        if (_logTraining)
        {
            Trace.WriteLine($"Adaptive lexical model learned {latest.Count} document(s), history {_history.Count}, in {stopwatch.Elapsed.TotalMilliseconds:0.#} ms.");
        }

        return stopwatch.Elapsed;
    }

    /// <summary>
    /// Writes the compressed primary snapshot. An existing primary is kept as backup when
    /// overwriting; without <paramref name="overwrite"/> an existing snapshot is an error.
    /// </summary>
    public void Save(string folder, bool overwrite = false)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            throw new ArgumentException("An adaptive lexical model folder is required.", nameof(folder));
        }

        var fullFolder = Path.GetFullPath(folder);
        Directory.CreateDirectory(fullFolder);
        // The target always has the compressed name; an uncompressed primary is moved aside
        // further down.
        var target = Path.Combine(fullFolder, AdaptiveLexicalModelStorage.CompressedSnapshotName);
        // Checked before the snapshot is built or any file is written, so a refused save writes no
        // file.
        if (!overwrite && AdaptiveLexicalModelStorage.HasSnapshot(fullFolder))
        {
            throw new IOException($"An adaptive lexical snapshot already exists in '{fullFolder}'.");
        }

        // Built entirely in memory first; ExportState supplies both the manifest's class-weight
        // flag and the stored classifier state.
        var snapshot = new AdaptiveLexicalSnapshot(
            new AdaptiveLexicalModelManifest(
                SchemaVersion,
                Algorithm,
                LexicalFeatureExtractor.FeatureDimension,
                _labels,
                _catalogHash,
                _history.Count,
                DateTimeOffset.UtcNow,
                _classifier.Aggressiveness,
                _classifier.ExportState().ClassWeighted,
                _featureOptions),
            _classifier.ExportState(),
            _calibrator.Options,
            _calibrator.GetObservations(),
            _history.Select(item => new AdaptiveLexicalTrainingFeatures(
                item.Id, item.Path, item.Label!, item.Features.Words, item.Features.WordsAndCharacters, item.CatalogScores)).ToArray(),
            _fusionCalibrator.Options,
            _fusionCalibrator.GetObservations(),
            _history.Where(item => item.LayoutFeatures is not null).Select(item => new AdaptiveLexicalReplayFeatures(
                item.Id, item.LayoutFeatures!.Words, item.LayoutFeatures.WordsAndCharacters, item.BestLayoutCatalogScores)).ToArray());

        // Written beside the target and moved in place, so a reader never sees half a file.
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The inner gzip stream is disposed first, which writes its ending into the file before
        // the file is closed and moved.
        using (var stream = File.Create(temporary))
        using (var zip = new GZipStream(stream, CompressionLevel.Optimal))
        {
            JsonSerializer.Serialize(zip, snapshot, SnapshotJson);
        }

        if (File.Exists(target))
        {
            // The previous primary is copied rather than moved, so a complete snapshot stays at
            // target until the move below replaces it.
            File.Copy(target, target + ".bak", overwrite: true);
        }

        File.Move(temporary, target, overwrite: true);
        // An older uncompressed primary would otherwise compete with the new snapshot.
        var uncompressed = Path.Combine(fullFolder, AdaptiveLexicalModelStorage.UncompressedSnapshotName);
        if (File.Exists(uncompressed))
        {
            File.Move(uncompressed, uncompressed + ".bak", overwrite: true);
        }
    }

    /// <summary>
    /// Web defaults give camelCase names on writing and case-insensitive matching on reading; the
    /// same options are used both ways.
    /// </summary>
    private static readonly JsonSerializerOptions SnapshotJson = new(JsonSerializerDefaults.Web);

    private PreparedDocument Prepare(string id, string path, string? label, string text, LayoutDocument? layout)
    {
        // Text features are always extracted; layout features and layout catalog scores are
        // computed only for a layout with spatial text, otherwise both stay null.
        var features = _extractor.Extract(text);
        var layoutFeatures = layout?.HasSpatialText == true ? _extractor.Extract(text, layout) : null;
        return new PreparedDocument(
            id,
            path,
            label,
            text,
            features,
            _catalog.Score(text),
            layoutFeatures,
            layoutFeatures is null ? null : _catalog.Score(text, layout),
            layout);
    }

    private static AdaptiveLexicalSnapshot ReadSnapshot(string path)
    {
        // Whether to decompress is decided from the path; after this point gzip and plain
        // snapshots are read the same way.
        using var stream = File.OpenRead(path);
        using Stream content = AdaptiveLexicalModelStorage.IsCompressed(path)
            ? new GZipStream(stream, CompressionMode.Decompress)
            : stream;
        // A JSON null literal deserializes to null, which is reported as an empty snapshot.
        return JsonSerializer.Deserialize<AdaptiveLexicalSnapshot>(content, SnapshotJson)
            ?? throw new InvalidDataException($"Adaptive lexical snapshot '{path}' is empty.");
    }

    private static AdaptiveLexicalModel FromSnapshot(
        AdaptiveLexicalSnapshot snapshot,
        string? catalogPath,
        int? updateEpochs,
        double? aggressiveness,
        bool logTraining,
        LexicalFeatureOptions? featureOptions)
    {
        // Rejects a snapshot with missing parts, a different schema or feature dimension, or a
        // manifest and model that disagree on the labels or their order. The InvalidDataException
        // makes Load try the next candidate.
        if (snapshot.Manifest is null || snapshot.Model is null || snapshot.Manifest.SchemaVersion != SchemaVersion
            || snapshot.Manifest.FeatureDimension != LexicalFeatureExtractor.FeatureDimension
            || !snapshot.Manifest.Labels.SequenceEqual(snapshot.Model.Labels, StringComparer.Ordinal))
        {
            throw new InvalidDataException("Adaptive lexical snapshot manifest is invalid.");
        }

        // The configured epochs and aggressiveness apply to further learning; the learned weights
        // stay. The stored feature options win, because the weights live in their feature space.
        var state = snapshot.Model with
        {
            Epochs = updateEpochs ?? snapshot.Model.Epochs,
            Aggressiveness = aggressiveness ?? snapshot.Model.Aggressiveness,
        };
        // The labels come from the stored model, not from the caller, and the catalog is loaded
        // again from catalogPath.
        var model = new AdaptiveLexicalModel(
            snapshot.Model.Labels,
            catalogPath,
            snapshot.ThresholdOptions,
            snapshot.FusionThresholdOptions,
            logTraining,
            snapshot.Manifest.FeatureOptions ?? featureOptions,
            new ReplayPassiveAggressiveClassifier(state));
        // Calibration is restored from the stored observations; missing lists count as empty.
        model._calibrator.RestoreObservations(snapshot.ConfidenceObservations ?? []);
        model._fusionCalibrator.RestoreObservations(snapshot.FusionConfidenceObservations ?? []);
        // Layout features are matched to training features by Id.
        var layouts = (snapshot.ReplayFeatures ?? []).ToDictionary(item => item.Id, StringComparer.Ordinal);
        foreach (var item in snapshot.TrainingFeatures ?? [])
        {
            layouts.TryGetValue(item.Id, out var layout);
            // History entries come back with empty text; a training entry without matching replay
            // features gets no layout features or layout catalog scores.
            model._history.Add(new PreparedDocument(
                item.Id,
                item.Path,
                item.Label,
                string.Empty,
                new DocumentFeatures(item.Words, item.WordsAndCharacters),
                item.CatalogScores,
                layout is null ? null : new DocumentFeatures(layout.Words, layout.WordsAndCharacters),
                layout?.CatalogScores));
        }

        return model;
    }
}
