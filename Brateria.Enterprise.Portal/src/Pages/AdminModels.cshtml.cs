/*
 * Lists the model folders under the configured root and, when a model is picked, reads that
 * model's manifest into a ModelInfo record. On initialization, LoadFolders scans each top-level
 * subfolder of Models:RootPath, asks ClassBuilderModelLayout where its models folder is, and lists
 * the model directories it finds, sorted by name. OnModelClicked passes a model path to
 * LoadModelInfo. That method picks one of two manifest schemas from the manifest's file name. A
 * benchmark-manifest.json is read from flat fields; any other manifest is read from nested
 * training and evaluation sections, with counts summed from the iteration manifests it lists.
 * Failures while reading a manifest are logged and turned into an all-zero ModelInfo, and results
 * are exposed through three privately set properties.
 */
using Brateria.Enterprise.Common;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Brateria.Enterprise.Portal.Pages
{
    public class AdminModelsModel : CompBase<AdminRoles>
    {
        /// <summary>
        /// When the key is missing this yields an empty string, and Directory.Exists("") is false,
        /// so LoadFolders reports a missing folder instead of throwing.
        /// </summary>
        private string ModelsRootPath => Configuration["Models:RootPath"] ?? "";

        /// <summary>
        /// Starts as an empty array so the list can be enumerated before loading. LoadFolders
        /// replaces it as a whole rather than changing it in place.
        /// </summary>
        protected IReadOnlyList<ModelFolderInfo> ModelFolders { get; private set; } = Array.Empty<ModelFolderInfo>();
        /// <summary>
        /// Null after a successful load; otherwise it holds either the missing-root message or the
        /// caught exception's message.
        /// </summary>
        protected string? FolderLoadError { get; private set; }
        /// <summary>
        /// Null until a model is clicked, and replaced on each click. A manifest that can't be read
        /// still produces a zero-filled ModelInfo rather than null.
        /// </summary>
        protected ModelInfo? SelectedModel { get; private set; }

        /// <summary>
        /// The folder scan runs synchronously on the calling thread; the returned task is already
        /// complete.
        /// </summary>
        protected override Task OnInitializedAsync()
        {
            LoadFolders();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Because LoadModelInfo catches errors while reading the manifest, SelectedModel is still
        /// set for a broken manifest, and the selection is logged either way.
        /// </summary>
        protected void OnModelClicked(string modelFullPath)
        {
            SelectedModel = LoadModelInfo(modelFullPath);
            LogInfo("Model selected", modelFullPath);
        }

        /// <summary>
        /// Resolves the manifest and parses it with JsonDocument. Each field is read through the
        /// local helpers, which return 0, empty or MinValue instead of throwing when a property is
        /// absent or has the wrong JSON kind. The results are combined with the confusion-matrix
        /// image into one ModelInfo.
        /// </summary>
        private ModelInfo LoadModelInfo(string modelFullPath)
        {
            // Uses the last path segment as the display name; for example, ".../models/run7" gives
            // "run7".
            var modelName = Path.GetFileName(modelFullPath) ?? modelFullPath;
            var manifestPath = ClassBuilderModelLayout.ResolveManifestPath(modelFullPath);
            // No manifest found: returns zeros without logging anything.
            if (manifestPath == null)
            {
                return EmptyModelInfo(modelName);
            }

            try
            {
                using var stream = File.OpenRead(manifestPath);
                using var doc = JsonDocument.Parse(stream);
                var root = doc.RootElement;
                // The manifest's file name alone selects the schema. The comparison ignores case,
                // so "Benchmark-Manifest.json" is also read as a benchmark manifest.
                var isBenchmarkManifest = string.Equals(
                    Path.GetFileName(manifestPath),
                    "benchmark-manifest.json",
                    StringComparison.OrdinalIgnoreCase);

                // Both branches round fractional seconds half away from zero, so 12.5 becomes 13.
                var trainingTimeSeconds = isBenchmarkManifest
                    ? ReadInt(root, "trainRuntimeSeconds")
                    : ReadRoundedInt(root, "training", "trainingTimeSeconds");
                // Minutes are derived from the unrounded decimal seconds, so rounding happens only
                // once. For example, 90 s gives 1.5, which rounds to 2; 89.4 s gives 1.49, which
                // rounds to 1.
                var trainingTimeMinutes = isBenchmarkManifest
                    ? (int)Math.Round(ReadDecimal(root, "trainRuntimeSeconds") / 60m, MidpointRounding.AwayFromZero)
                    : ReadRoundedInt(root, "training", "trainingTimeMinutes");
                // Benchmark manifests carry no creation time that is read here, so the manifest
                // file's last write time is used instead.
                var createdUtc = isBenchmarkManifest
                    ? File.GetLastWriteTimeUtc(manifestPath)
                    : ReadUtcDateTime(root, "createdUtc");
                var datasetSplit = isBenchmarkManifest
                    ? ReadOptimizedDatasetSplit(root)
                    : AggregateDatasetSplitFromIterations(root);
                // These defaults stay in place when sections are absent. The benchmark branch
                // never fills weightedAvg or perLabel, so those remain zero and empty for
                // benchmark models.
                var loss = 0m;
                var macroAvg = new AvgMetric(0m, 0m, 0m, 0);
                var weightedAvg = new AvgMetric(0m, 0m, 0m, 0);
                IReadOnlyList<LabelMetric> perLabel = Array.Empty<LabelMetric>();

                if (isBenchmarkManifest)
                {
                    loss = ReadDecimal(root, "calibrationNll");
                    if (root.TryGetProperty("metrics", out var metrics) && metrics.ValueKind == JsonValueKind.Object)
                    {
                        // The support count for the macro average comes from the root's
                        // calibrationDocuments, not from the metrics object.
                        macroAvg = new AvgMetric(
                            ReadDecimal(metrics, "macro_precision"),
                            ReadDecimal(metrics, "macro_recall"),
                            ReadDecimal(metrics, "macro_f1"),
                            ReadInt(root, "calibrationDocuments"));
                    }
                }
                else if (root.TryGetProperty("evaluation", out var evaluation))
                {
                    // Each evaluation subsection is read only when it is an object; a missing one
                    // keeps its zero default.
                    if (evaluation.TryGetProperty("metrics", out var evalMetrics) && evalMetrics.ValueKind == JsonValueKind.Object)
                        loss = ReadDecimal(evalMetrics, "loss");

                    if (evaluation.TryGetProperty("macroAvg", out var macro) && macro.ValueKind == JsonValueKind.Object)
                        macroAvg = ReadAvgMetric(macro);

                    if (evaluation.TryGetProperty("weightedAvg", out var weighted) && weighted.ValueKind == JsonValueKind.Object)
                        weightedAvg = ReadAvgMetric(weighted);

                    if (evaluation.TryGetProperty("perLabel", out var perLabelElement) && perLabelElement.ValueKind == JsonValueKind.Array)
                    {
                        // Non-object entries are skipped, and rows whose label is missing or blank
                        // are dropped after reading. The surviving rows keep the file's order.
                        perLabel = perLabelElement.EnumerateArray()
                            .Where(e => e.ValueKind == JsonValueKind.Object)
                            .Select(ReadLabelMetric)
                            .Where(m => !string.IsNullOrWhiteSpace(m.Label))
                            .ToArray();
                    }
                }

                // The image is read inside the try block, so an I/O error here discards all the
                // manifest values already read and returns the empty info.
                var confusionMatrixBase64 = TryLoadConfusionMatrixBase64(modelFullPath);
                return new ModelInfo(
                    modelName,
                    confusionMatrixBase64,
                    trainingTimeSeconds,
                    trainingTimeMinutes,
                    loss,
                    createdUtc,
                    macroAvg,
                    weightedAvg,
                    perLabel,
                    datasetSplit);
            }
            catch (Exception ex)
            {
                LogError(ex, "Failed to load model manifest", manifestPath);
                return EmptyModelInfo(modelName);
            }

            // Sums the counts from each iteration manifest listed in iterationsUsed. Entries that
            // are not strings, are blank, have no manifest.json, or fail to parse are skipped
            // silently. For example, two iterations with train_total 100 and 50 give TrainTotal
            // 150.
            static DatasetSplit AggregateDatasetSplitFromIterations(JsonElement modelRoot)
            {
                if (!modelRoot.TryGetProperty("iterationsUsed", out var iterationsUsed) ||
                    iterationsUsed.ValueKind != JsonValueKind.Array)
                {
                    return new DatasetSplit(0, 0, 0, 0, Array.Empty<LabelDatasetSplit>());
                }

                int runningTotal = 0;
                int runningTrain = 0;
                int runningVal = 0;
                int runningTest = 0;
                // Label keys are compared case-insensitively, so "Checking" and "checking" merge
                // into one row under the spelling seen first.
                var perLabel = new Dictionary<string, (int Total, int Train, int Validation, int Test)>(StringComparer.OrdinalIgnoreCase);

                foreach (var iterationPath in iterationsUsed.EnumerateArray())
                {
                    if (iterationPath.ValueKind != JsonValueKind.String)
                        continue;

                    var iterationDir = iterationPath.GetString();
                    if (string.IsNullOrWhiteSpace(iterationDir))
                        continue;

                    // A relative iteration path is resolved against the process's current
                    // directory.
                    var iterationManifestPath = Path.Combine(iterationDir, "manifest.json");
                    if (!File.Exists(iterationManifestPath))
                        continue;

                    try
                    {
                        using var stream = File.OpenRead(iterationManifestPath);
                        using var doc = JsonDocument.Parse(stream);
                        var iterationRoot = doc.RootElement;

                        if (!iterationRoot.TryGetProperty("counts", out var counts) || counts.ValueKind != JsonValueKind.Object)
                            continue;

                        runningTotal += ReadInt(counts, "total");
                        runningTrain += ReadInt(counts, "train_total");
                        runningVal += ReadInt(counts, "val_total");
                        runningTest += ReadInt(counts, "test_total");

                        if (counts.TryGetProperty("perLabel", out var labels) && labels.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var label in labels.EnumerateObject())
                            {
                                var accountType = label.Name;
                                if (string.IsNullOrWhiteSpace(accountType))
                                    continue;

                                if (label.Value.ValueKind != JsonValueKind.Object)
                                    continue;

                                var labelCounts = label.Value;
                                var labelTotal = ReadInt(labelCounts, "total");
                                var labelTrain = ReadInt(labelCounts, "train");
                                var labelValidation = ReadInt(labelCounts, "validation");
                                var labelTest = ReadInt(labelCounts, "test");

                                // Updating an existing key through the indexer keeps the
                                // first-seen spelling of the key and only replaces the summed
                                // tuple.
                                if (perLabel.TryGetValue(accountType, out var aggregated))
                                {
                                    perLabel[accountType] = (
                                        aggregated.Total + labelTotal,
                                        aggregated.Train + labelTrain,
                                        aggregated.Validation + labelValidation,
                                        aggregated.Test + labelTest);
                                }
                                else
                                {
                                    perLabel[accountType] = (labelTotal, labelTrain, labelValidation, labelTest);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Ignore malformed iteration manifests.
                    }
                }

                // Rows are sorted case-insensitively by label, so the output order does not depend
                // on which iteration a label first appeared in.
                var labelRows = perLabel
                    .OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(kvp => new LabelDatasetSplit(
                        kvp.Key,
                        kvp.Value.Total,
                        kvp.Value.Train,
                        kvp.Value.Validation,
                        kvp.Value.Test))
                    .ToArray();

                return new DatasetSplit(runningTotal, runningTrain, runningVal, runningTest, labelRows);
            }

            // Maps the benchmark counts onto the split slots: trainingDocuments to TrainTotal,
            // calibrationDocuments to ValTotal, and validationDocuments to TestTotal. Total is
            // their sum, so 800, 100 and 100 give 1000.
            static DatasetSplit ReadOptimizedDatasetSplit(JsonElement modelRoot)
            {
                var trainingDocuments = ReadInt(modelRoot, "trainingDocuments");
                var calibrationDocuments = ReadInt(modelRoot, "calibrationDocuments");
                var validationDocuments = ReadInt(modelRoot, "validationDocuments");

                IReadOnlyList<LabelDatasetSplit> perLabelRows = Array.Empty<LabelDatasetSplit>();
                if (modelRoot.TryGetProperty("trainingDocumentsByLabel", out var byLabel) &&
                    byLabel.ValueKind == JsonValueKind.Object)
                {
                    perLabelRows = byLabel.EnumerateObject()
                        .Where(item => item.Value.ValueKind == JsonValueKind.Number)
                        .Select(item =>
                        {
                            // Integer counts are used directly, and fractional ones round half
                            // away from zero (12.5 becomes 13). Each label row records only
                            // training documents, with Validation and Test set to 0.
                            var count = item.Value.TryGetInt32(out var intCount)
                                ? intCount
                                : (int)Math.Round(item.Value.GetDouble(), MidpointRounding.AwayFromZero);
                            return new LabelDatasetSplit(item.Name, count, count, 0, 0);
                        })
                        .OrderBy(item => item.Label, StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                }

                return new DatasetSplit(
                    trainingDocuments + calibrationDocuments + validationDocuments,
                    trainingDocuments,
                    calibrationDocuments,
                    validationDocuments,
                    perLabelRows);
            }

            // Returns an empty string when the image is absent, and ModelInfo carries that empty
            // value. The whole file is read into memory before encoding.
            static string TryLoadConfusionMatrixBase64(string modelFullPath)
            {
                var imagePath = Path.Combine(modelFullPath, "confusion_matrix.png");
                if (!File.Exists(imagePath))
                {
                    return string.Empty;
                }

                var bytes = File.ReadAllBytes(imagePath);
                return Convert.ToBase64String(bytes);
            }

            // Returns 0 when the parent is not an object or the child is not a number. It rounds
            // half away from zero, so 2.5 becomes 3, not the banker's-rounding result of 2.
            static int ReadRoundedInt(JsonElement root, string parentProp, string childProp)
            {
                if (!root.TryGetProperty(parentProp, out var parent) || parent.ValueKind != JsonValueKind.Object)
                {
                    return 0;
                }

                if (!parent.TryGetProperty(childProp, out var child) || child.ValueKind != JsonValueKind.Number)
                {
                    return 0;
                }

                return (int)Math.Round(child.GetDouble(), MidpointRounding.AwayFromZero);
            }

            static AvgMetric ReadAvgMetric(JsonElement obj)
            {
                return new AvgMetric(
                    ReadDecimal(obj, "precision"),
                    ReadDecimal(obj, "recall"),
                    ReadDecimal(obj, "f1"),
                    ReadInt(obj, "support"));
            }

            static LabelMetric ReadLabelMetric(JsonElement obj)
            {
                return new LabelMetric(
                    ReadString(obj, "label"),
                    ReadDecimal(obj, "precision"),
                    ReadDecimal(obj, "recall"),
                    ReadDecimal(obj, "f1"),
                    ReadInt(obj, "support"));
            }

            // A missing or non-string value becomes an empty string, which lets the blank-label
            // filter in LoadModelInfo drop the row.
            static string ReadString(JsonElement obj, string propertyName)
            {
                if (!obj.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
                {
                    return string.Empty;
                }

                return value.GetString() ?? string.Empty;
            }

            // Integer values are returned exactly. Other numbers go through double and round half
            // away from zero, so 7.5 becomes 8.
            static int ReadInt(JsonElement obj, string propertyName)
            {
                if (!obj.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Number)
                {
                    return 0;
                }

                if (value.TryGetInt32(out var i))
                {
                    return i;
                }

                return (int)Math.Round(value.GetDouble(), MidpointRounding.AwayFromZero);
            }

            // Tries an exact decimal first and falls back to converting the double only when that
            // fails.
            static decimal ReadDecimal(JsonElement obj, string propertyName)
            {
                if (!obj.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Number)
                {
                    return 0m;
                }

                if (value.TryGetDecimal(out var d))
                {
                    return d;
                }

                return (decimal)value.GetDouble();
            }

            // DateTimeOffset parsing comes first, so an explicit offset is converted: 12:00+02:00
            // becomes 10:00 UTC. A string with no offset is taken as local time and converted too.
            // The DateTime fallback, reached only when that first parse fails, tags the value as
            // UTC without shifting it. DateTime.MinValue marks a value as unknown.
            static DateTime ReadUtcDateTime(JsonElement obj, string propertyName)
            {
                if (!obj.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.String)
                {
                    return DateTime.MinValue;
                }

                var raw = value.GetString();
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return DateTime.MinValue;
                }

                if (DateTimeOffset.TryParse(raw, out var parsed))
                {
                    return parsed.UtcDateTime;
                }

                if (DateTime.TryParse(raw, out var parsedDateTime))
                {
                    return DateTime.SpecifyKind(parsedDateTime, DateTimeKind.Utc);
                }

                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns the same zero, empty and MinValue defaults that the parsing helpers produce, so
        /// a failed load looks like a manifest with no readable fields.
        /// </summary>
        private static ModelInfo EmptyModelInfo(string modelName)
            => new(modelName, string.Empty, 0, 0, 0m, DateTime.MinValue, new AvgMetric(0m, 0m, 0m, 0), new AvgMetric(0m, 0m, 0m, 0), Array.Empty<LabelMetric>(), new DatasetSplit(0, 0, 0, 0, Array.Empty<LabelDatasetSplit>()));

        /// <summary>
        /// Rebuilds ModelFolders from scratch. A missing root or any enumeration exception leaves
        /// an empty list and sets FolderLoadError instead.
        /// </summary>
        private void LoadFolders()
        {
            try
            {
                // Cleared first so a successful reload does not keep showing an earlier error.
                FolderLoadError = null;

                if (!Directory.Exists(ModelsRootPath))
                {
                    ModelFolders = Array.Empty<ModelFolderInfo>();
                    FolderLoadError = $"Folder does not exist: {ModelsRootPath}";
                    return;
                }

                // Only immediate subdirectories are listed. They all share the same root, so
                // sorting by full path orders them by folder name.
                var subfolders = Directory
                    .EnumerateDirectories(ModelsRootPath, "*", new EnumerationOptions { RecurseSubdirectories = false })
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                var results = new List<ModelFolderInfo>(subfolders.Length);

                foreach (var folderPath in subfolders)
                {
                    var name = Path.GetFileName(folderPath);
                    if (string.IsNullOrWhiteSpace(name))
                        continue;

                    // ClassBuilderModelLayout decides where a folder's models live. If that
                    // directory does not exist, the folder is still listed, with no models.
                    var modelsPath = ClassBuilderModelLayout.ResolveModelsFolder(folderPath);
                    IReadOnlyList<ModelItem> models = Array.Empty<ModelItem>();
                    if (Directory.Exists(modelsPath))
                    {
                        var modelFolders = Directory
                            .EnumerateDirectories(modelsPath, "*", new EnumerationOptions { RecurseSubdirectories = false });

                        // Each direct subdirectory of the models folder counts as one model, named
                        // after its last path segment and sorted case-insensitively.
                        models = modelFolders
                            .Select(p => new ModelItem(Path.GetFileName(p) ?? p, p))
                            .Where(m => !string.IsNullOrWhiteSpace(m.Name))
                            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                            .ToArray();
                    }

                    results.Add(new ModelFolderInfo(name, folderPath, modelsPath, models));
                }

                ModelFolders = results;
            }
            catch (Exception ex)
            {
                // Any failure discards all partial results rather than showing a partial list.
                ModelFolders = Array.Empty<ModelFolderInfo>();
                FolderLoadError = ex.Message;
                LogError(ex, "Failed to enumerate model folders", ModelsRootPath);
            }
        }

        protected sealed record ModelItem(string Name, string FullPath);
        protected sealed record LabelMetric(string Label, decimal Precision, decimal Recall, decimal F1, int Support);
        protected sealed record AvgMetric(decimal Precision, decimal Recall, decimal F1, int Support);
        protected sealed record LabelDatasetSplit(string Label, int Total, int Train, int Validation, int Test);
        /// <summary>
        /// For benchmark models, ValTotal holds calibration documents and TestTotal holds
        /// validation documents.
        /// </summary>
        protected sealed record DatasetSplit(
            int Total,
            int TrainTotal,
            int ValTotal,
            int TestTotal,
            IReadOnlyList<LabelDatasetSplit> PerLabel);
        /// <summary>
        /// ConfusionMatrixBase64 is empty when there is no image, and CreatedUtc is
        /// DateTime.MinValue when the creation time is unknown.
        /// </summary>
        protected sealed record ModelInfo(
            string ModelName,
            string ConfusionMatrixBase64,
            int TrainingTimeSeconds,
            int TrainingTimeMinutes,
            decimal Loss,
            DateTime CreatedUtc,
            AvgMetric MacroAvg,
            AvgMetric WeightedAvg,
            IReadOnlyList<LabelMetric> PerLabel,
            DatasetSplit DatasetSplit);
        protected sealed record ModelFolderInfo(string Name, string FullPath, string ModelsPath, IReadOnlyList<ModelItem> Models);
    }
}
