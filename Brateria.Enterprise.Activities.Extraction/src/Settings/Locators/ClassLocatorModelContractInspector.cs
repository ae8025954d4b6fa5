/*
 * Checks that a ClassLocator model folder on disk is complete and consistent before it is used.
 * Inspect turns the locator's configured model root and active model name into a folder, and
 * InspectActiveModelFolder checks the files under its onnx subfolder and parses config.json's
 * id2label labels into a ClassLocatorModelContract. ValidateLabels then compares those labels with
 * a catalog and, when a benchmark-manifest.json was found, checks the manifest's label lists,
 * thresholds and recipe. ReadTrainingDocumentCount reads one number from that same manifest.
 * Failures surface as exceptions, and JSON parse errors are rewrapped as InvalidOperationException
 * naming the file.
 */
namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

using System.Text.Json;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common;

/// <summary>Validates ClassLocator model artifacts before any sample detection runs.</summary>
public static class ClassLocatorModelContractInspector
{
    /// <summary>Unknown/no-type label.</summary>
    public const string UnknownLabel = "__unknown__";

    /// <summary>Inspect the active model referenced by a configured ClassLocator.</summary>
    public static ClassLocatorModelContract Inspect(ClassLocator locator)
    {
        ArgumentNullException.ThrowIfNull(locator);
        // The resolved root must be non-blank; a blank result stops inspection before any folder
        // lookup happens.
        var modelRoot = ProjectsCollection.ParseRelativePath(locator.ModelFolder, locator.ProjectId);
        if (string.IsNullOrWhiteSpace(modelRoot))
        {
            throw new InvalidOperationException("ClassLocator model path is not configured.");
        }
        // With self-learning and no ActiveModel set, the folder name "active" is used, as the
        // locator does when it runs.
        var activeModel = locator.EnableSelfLearning && string.IsNullOrWhiteSpace(locator.ActiveModel)
            ? ClassBuilderModelLayout.ActiveModelDirectoryName
            : locator.ActiveModel;
        // A blank value can reach this check only when self-learning is off and ActiveModel is
        // blank, because the fallback above otherwise supplies a name.
        if (string.IsNullOrWhiteSpace(activeModel))
        {
            throw new InvalidOperationException("ClassLocator active model is not configured.");
        }
        var activeModelFolder = ClassBuilderModelLayout.ResolveActiveModelFolder(modelRoot, activeModel);
        // The locator's classifier type is passed through, so the ONNX-only check in
        // InspectActiveModelFolder also applies to configured locators.
        return InspectActiveModelFolder(activeModelFolder, locator.ClassifierModelType);
    }

    /// <summary>Inspect one exact versioned model folder.</summary>
    public static ClassLocatorModelContract InspectActiveModelFolder(
        string activeModelFolder,
        ClassLocator.ClassifierModelTypes classifierModelType = ClassLocator.ClassifierModelTypes.Onnx)
    {
        // The type check runs before any path check, so a non-ONNX type fails even when the folder
        // is complete.
        if (classifierModelType != ClassLocator.ClassifierModelTypes.Onnx)
        {
            throw new InvalidOperationException("ClassLocator only supports ONNX models.");
        }
        if (string.IsNullOrWhiteSpace(activeModelFolder))
        {
            throw new ArgumentException("ClassLocator active model folder is required.", nameof(activeModelFolder));
        }
        // A relative folder is resolved against the process's current directory. The full path is
        // what the contract and every later error message carry.
        var fullModelFolder = Path.GetFullPath(activeModelFolder);
        if (!Directory.Exists(fullModelFolder))
        {
            throw new DirectoryNotFoundException($"ClassLocator active model folder does not exist: '{fullModelFolder}'.");
        }
        // The expected layout is model/onnx holding model.onnx, tokenizer.json and config.json,
        // with an optional benchmark-manifest.json beside the onnx folder. The checks stop at the
        // first missing item.
        var inferenceFolder = Path.Combine(fullModelFolder, "onnx");
        if (!Directory.Exists(inferenceFolder))
        {
            throw new DirectoryNotFoundException($"ClassLocator {classifierModelType} inference folder does not exist: '{inferenceFolder}'.");
        }
        // For the model and tokenizer only existence is checked; their contents are not read here.
        var modelPath = Path.Combine(inferenceFolder, "model.onnx");
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException($"ClassLocator {classifierModelType} model file does not exist: '{modelPath}'.", modelPath);
        }
        var tokenizerPath = Path.Combine(inferenceFolder, "tokenizer.json");
        if (!File.Exists(tokenizerPath))
        {
            throw new FileNotFoundException($"ClassLocator tokenizer does not exist: '{tokenizerPath}'.", tokenizerPath);
        }
        var configPath = Path.Combine(inferenceFolder, "config.json");
        if (!File.Exists(configPath))
        {
            throw new FileNotFoundException($"ClassLocator label configuration does not exist: '{configPath}'.", configPath);
        }
        // Labels come only from config.json, and any parse or shape problem throws before the
        // contract is built.
        var labels = ReadLabels(configPath);
        // A missing manifest is not an error. The contract records null, and ValidateLabels then
        // skips all manifest checks.
        var manifestPath = Path.Combine(fullModelFolder, "benchmark-manifest.json");
        return new ClassLocatorModelContract(
            fullModelFolder,
            inferenceFolder,
            modelPath,
            tokenizerPath,
            configPath,
            labels,
            File.Exists(manifestPath) ? manifestPath : null);
    }

    /// <summary>Require the model output set to exactly match the label catalog.</summary>
    public static void ValidateLabels(ClassLocatorModelContract contract, IEnumerable<string> expectedCatalogLabels)
    {
        ArgumentNullException.ThrowIfNull(contract);
        ArgumentNullException.ThrowIfNull(expectedCatalogLabels);

        // Blank entries are dropped before counting. For example, ["Invoice", " ", "INVOICE"]
        // leaves two entries, which passes the count check but then fails EnsureUnambiguous as
        // case-ambiguous.
        var expectedCatalog = expectedCatalogLabels.Where(static label => !string.IsNullOrWhiteSpace(label)).ToArray();
        if (expectedCatalog.Length < 2)
        {
            throw new InvalidOperationException("At least two catalog labels are required to validate the ClassLocator model.");
        }
        // Duplicate checks must come before the set comparison, because case-insensitive hash sets
        // would otherwise silently merge "Invoice" and "INVOICE".
        EnsureUnambiguous(expectedCatalog, "catalog");
        EnsureUnambiguous(contract.Labels, "ClassLocator model");
        // The reserved unknown label is removed from the model side only. A model can therefore
        // carry it as an extra output without it being reported as unexpected.
        var typedModelLabels = contract.Labels.Where(label => !label.Equals(UnknownLabel, StringComparison.OrdinalIgnoreCase)).ToArray();
        var expectedSet = expectedCatalog.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var modelSet = typedModelLabels.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Example: catalog [Invoice, Receipt] and model [invoice, Contract, __unknown__] give
        // typed model labels [invoice, Contract]. Missing is [Receipt] and unexpected is
        // [Contract], while invoice matches Invoice ignoring case.
        var missing = expectedCatalog.Where(label => !modelSet.Contains(label)).ToArray();
        var unexpected = typedModelLabels.Where(label => !expectedSet.Contains(label)).ToArray();
        if (missing.Length != 0 || unexpected.Length != 0)
        {
            throw new InvalidOperationException(
                "ClassLocator model labels do not match the Content Match catalog. " +
                $"Missing model labels: [{string.Join(", ", missing)}]. " +
                $"Unexpected model labels: [{string.Join(", ", unexpected)}]. Model: '{contract.ActiveModelFolder}'.");
        }

        // Manifest checks receive the filtered catalog, not the raw input, so blank catalog
        // entries never reach them.
        if (contract.BenchmarkManifestPath is not null)
        {
            ValidateBenchmarkManifest(contract, expectedCatalog);
        }
    }

    /// <summary>Read the positive persisted document count from the packaged benchmark manifest.</summary>
    public static int? ReadTrainingDocumentCount(ClassLocatorModelContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);
        if (contract.BenchmarkManifestPath is null)
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(contract.BenchmarkManifestPath));
            // Null is returned when the property is absent, is not a whole number that fits in
            // Int32 (for example 12.5 or a string), or is negative. A value of 0 is returned as 0.
            return document.RootElement.TryGetProperty("trainingDocuments", out var count) && count.TryGetInt32(out var value) && value >= 0
                ? value
                : null;
        }
        catch (JsonException exception)
        {
            // Only JSON syntax errors are wrapped here; file read errors propagate unchanged.
            throw new InvalidOperationException($"ClassLocator benchmark manifest '{contract.BenchmarkManifestPath}' is not valid JSON: {exception.Message}", exception);
        }
    }

    /// <summary>
    /// Parses config.json's id2label object into a list ordered by numeric key. Each label's
    /// position in the returned list equals its id2label key.
    /// </summary>
    private static IReadOnlyList<string> ReadLabels(string configPath)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(configPath));
            if (!document.RootElement.TryGetProperty("id2label", out var id2Label) || id2Label.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException($"ClassLocator config '{configPath}' has no object-valued id2label mapping.");
            }

            // Select is lazy, so these checks run when ToArray forces it. Their
            // InvalidOperationExceptions are not JsonExceptions and pass through the handler below
            // unchanged.
            var indexed = id2Label.EnumerateObject().Select(property =>
            {
                if (!int.TryParse(property.Name, out var index))
                {
                    throw new InvalidOperationException($"ClassLocator config '{configPath}' contains non-numeric id2label key '{property.Name}'.");
                }
                // A non-string value, such as a number or null, is reported as an empty label.
                if (property.Value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(property.Value.GetString()))
                {
                    throw new InvalidOperationException($"ClassLocator config '{configPath}' contains an empty label for index {index}.");
                }
                return (Index: index, Label: property.Value.GetString()!);
            }).OrderBy(static item => item.Index).ToArray();

            // The two-label minimum is applied to the config itself, independent of the catalog
            // minimum in ValidateLabels.
            if (indexed.Length < 2)
            {
                throw new InvalidOperationException($"ClassLocator config '{configPath}' must define at least two labels.");
            }
            // After sorting, each key must equal its position. Keys "0","1","2" pass. Keys "0","2"
            // fail at position 1, and a negative key fails at position 0.
            for (var position = 0; position < indexed.Length; position++)
            {
                if (indexed[position].Index != position)
                {
                    throw new InvalidOperationException($"ClassLocator config '{configPath}' id2label keys must be contiguous from zero.");
                }
            }
            var labels = indexed.Select(static item => item.Label).ToArray();
            EnsureUnambiguous(labels, "ClassLocator model");
            return labels;
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException($"ClassLocator config '{configPath}' is not valid JSON: {exception.Message}", exception);
        }
    }

    private static void ValidateBenchmarkManifest(ClassLocatorModelContract contract, IReadOnlyList<string> expectedCatalogLabels)
    {
        // ValidateLabels calls this method only when the manifest path is set, so the
        // null-forgiving read holds.
        var manifestPath = contract.BenchmarkManifestPath!;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var root = document.RootElement;
            // All three arrays are required once a manifest exists, and any of them missing throws
            // before the set checks run.
            var manifestCatalog = ReadRequiredStringArray(root, "catalogLabels", manifestPath);
            var activeLabels = ReadRequiredStringArray(root, "activeLabels", manifestPath);
            var manifestLabels = ReadRequiredStringArray(root, "labels", manifestPath);

            // catalogLabels must match the filtered catalog exactly, ignoring case. activeLabels
            // may be any subset of at least two, and labels must match the config labels,
            // including the unknown label when the config has it.
            EnsureSameSet(manifestCatalog, expectedCatalogLabels, "benchmark manifest catalogLabels", "Content Match catalog", manifestPath);
            EnsureSubset(activeLabels, expectedCatalogLabels, "benchmark manifest activeLabels", "Content Match catalog", manifestPath, minimumCount: 2);
            EnsureSameSet(manifestLabels, contract.Labels, "benchmark manifest labels", "ONNX config labels", manifestPath);

            // Temperature is mandatory and must be a finite number above zero; 0, negatives and
            // non-number values are rejected.
            if (!root.TryGetProperty("temperature", out var temperature) || temperature.ValueKind != JsonValueKind.Number || !double.IsFinite(temperature.GetDouble()) || temperature.GetDouble() <= 0)
            {
                throw new InvalidOperationException($"ClassLocator benchmark manifest '{manifestPath}' has no positive finite temperature.");
            }
            // These two thresholds are optional and may be null, and no range is enforced, so
            // negative values pass.
            ValidateOptionalFiniteNumber(root, "globalThreshold", manifestPath);
            ValidateOptionalFiniteNumber(root, "energyThreshold", manifestPath);
            // JsonElement.TryGetProperty throws on non-object values. That is why every later
            // recipe lookup is guarded by hasRecipe, and a recipe that is not an object is treated
            // as absent.
            var hasRecipe = root.TryGetProperty("recipe", out var recipe) && recipe.ValueKind == JsonValueKind.Object;
            if (hasRecipe)
            {
                // Once a recipe object exists, documentPooling is required and must be one of the
                // four exact, case-sensitive names.
                bool hasPooling = recipe.TryGetProperty("documentPooling", out var pooling), invalidPooling = !hasPooling || pooling.ValueKind != JsonValueKind.String || pooling.GetString() is not ("MeanLogits" or "MaxLogits" or "LogMeanExp" or "FirstWindowWeightedMean");
                if (invalidPooling)
                {
                    throw new InvalidOperationException($"ClassLocator benchmark manifest '{manifestPath}' has an unsupported documentPooling.");
                }
                // firstWindowWeight is optional, but when present it must be a finite number above
                // zero.
                if (recipe.TryGetProperty("firstWindowWeight", out var firstWeight) && (firstWeight.ValueKind != JsonValueKind.Number || !double.IsFinite(firstWeight.GetDouble()) || firstWeight.GetDouble() <= 0))
                {
                    throw new InvalidOperationException($"ClassLocator benchmark manifest '{manifestPath}' has an invalid firstWindowWeight.");
                }
                // Only a request for DynamicInt8 triggers the evidence check; any other value or
                // an absent onnxQuantization is not examined.
                if (recipe.TryGetProperty("onnxQuantization", out var requestedQuantization)
                    && requestedQuantization.ValueKind == JsonValueKind.String
                    && requestedQuantization.GetString() == "DynamicInt8")
                {
                    // This is pre-initialized because the out assignment inside the short-circuit
                    // chain is not definitely assigned. It is read below only when hasValidation
                    // is true, so the default element is never queried.
                    var actualQuantization = default(JsonElement);
                    var hasValidation = root.TryGetProperty("onnxValidation", out var validation)
                        && validation.ValueKind == JsonValueKind.Object
                        && validation.TryGetProperty("quantization", out actualQuantization)
                        && actualQuantization.ValueKind == JsonValueKind.String;
                    var validatedInt8 = hasValidation && actualQuantization.GetString() == "DynamicInt8";
                    // A fallback passes only if onnxValidation reports None, still records
                    // DynamicInt8 as requested, and gives a non-blank fallbackReason string.
                    var auditedFallback = hasValidation
                        && actualQuantization.GetString() == "None"
                        && validation.TryGetProperty("requestedQuantization", out var fallbackRequested)
                        && fallbackRequested.ValueKind == JsonValueKind.String
                        && fallbackRequested.GetString() == "DynamicInt8"
                        && validation.TryGetProperty("fallbackReason", out var fallbackReason)
                        && fallbackReason.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(fallbackReason.GetString());
                    if (!validatedInt8 && !auditedFallback)
                    {
                        throw new InvalidOperationException($"ClassLocator benchmark manifest '{manifestPath}' declares DynamicInt8 without validated INT8 evidence or an audited FP32 fallback.");
                    }
                }
            }
            // Each optional threshold family is enabled only by a JSON true literal. A string
            // "true" or the number 1 leaves it disabled and its objects unchecked.
            var usePerTypeThresholds = hasRecipe && recipe.TryGetProperty("usePerTypeThresholds", out var perTypeEnabled) && perTypeEnabled.ValueKind == JsonValueKind.True;
            if (usePerTypeThresholds)
            {
                if (!root.TryGetProperty("perLabelThresholds", out var thresholds) || thresholds.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidOperationException($"ClassLocator benchmark manifest '{manifestPath}' enables per-type thresholds but has no perLabelThresholds object.");
                }
                // Threshold keys may cover fewer labels than activeLabels, but no label outside
                // it.
                var thresholdLabels = thresholds.EnumerateObject().Select(static property => property.Name).ToArray();
                EnsureSubset(thresholdLabels, activeLabels, "benchmark manifest threshold labels", "activeLabels", manifestPath);
                foreach (var property in thresholds.EnumerateObject())
                {
                    // Null entries are allowed. Numbers must lie within the inclusive range 0 to
                    // 1, so 1 passes and 1.01 fails.
                    if (property.Value.ValueKind != JsonValueKind.Null
                        && (property.Value.ValueKind != JsonValueKind.Number
                            || !double.IsFinite(property.Value.GetDouble())
                            || property.Value.GetDouble() < 0
                            || property.Value.GetDouble() > 1))
                    {
                        throw new InvalidOperationException($"ClassLocator benchmark manifest '{manifestPath}' contains an invalid threshold for '{property.Name}'.");
                    }
                }
            }

            var useMarginThresholds = hasRecipe && recipe.TryGetProperty("useMarginThresholds", out var marginEnabled) && marginEnabled.ValueKind == JsonValueKind.True;
            if (useMarginThresholds)
            {
                // When margins are enabled, globalMarginThreshold stays optional but must be
                // within 0 to 1 if present.
                ValidateOptionalFiniteNumber(root, "globalMarginThreshold", manifestPath, minimum: 0, maximum: 1);
                if (!root.TryGetProperty("perLabelMarginThresholds", out var margins) || margins.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidOperationException($"ClassLocator benchmark manifest '{manifestPath}' enables margin thresholds but has no perLabelMarginThresholds object.");
                }
                // The margin map follows the same subset and value rules as the per-type
                // thresholds above.
                EnsureSubset(margins.EnumerateObject().Select(static property => property.Name).ToArray(), activeLabels, "benchmark manifest margin-threshold labels", "activeLabels", manifestPath);
                foreach (var property in margins.EnumerateObject())
                {
                    if (property.Value.ValueKind != JsonValueKind.Null && (property.Value.ValueKind != JsonValueKind.Number || !double.IsFinite(property.Value.GetDouble()) || property.Value.GetDouble() < 0 || property.Value.GetDouble() > 1))
                    {
                        throw new InvalidOperationException($"ClassLocator benchmark manifest '{manifestPath}' contains an invalid margin threshold for '{property.Name}'.");
                    }
                }
            }

            // The error guard is the one family whose entries may not be null; every value must be
            // a number from 0 to 1.
            var useErrorGuard = hasRecipe && recipe.TryGetProperty("useErrorGuard", out var errorGuardEnabled) && errorGuardEnabled.ValueKind == JsonValueKind.True;
            if (useErrorGuard)
            {
                if (!root.TryGetProperty("perLabelErrorGuardThresholds", out var guards) || guards.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidOperationException($"ClassLocator benchmark manifest '{manifestPath}' enables the error guard but has no perLabelErrorGuardThresholds object.");
                }
                EnsureSubset(guards.EnumerateObject().Select(static property => property.Name).ToArray(), activeLabels, "benchmark manifest error-guard labels", "activeLabels", manifestPath);
                foreach (var property in guards.EnumerateObject())
                {
                    if (property.Value.ValueKind != JsonValueKind.Number || !double.IsFinite(property.Value.GetDouble()) || property.Value.GetDouble() < 0 || property.Value.GetDouble() > 1)
                    {
                        throw new InvalidOperationException($"ClassLocator benchmark manifest '{manifestPath}' contains an invalid error-guard threshold for '{property.Name}'.");
                    }
                }
            }
        }
        catch (JsonException exception)
        {
            // Syntax errors from any step above surface as one InvalidOperationException naming
            // the manifest.
            throw new InvalidOperationException($"ClassLocator benchmark manifest '{manifestPath}' is not valid JSON: {exception.Message}", exception);
        }
    }

    /// <summary>
    /// Reads a required array of labels. It throws when the property is absent, is not an array, or
    /// holds any blank or non-string element.
    /// </summary>
    private static IReadOnlyList<string> ReadRequiredStringArray(JsonElement root, string propertyName, string manifestPath)
    {
        if (!root.TryGetProperty(propertyName, out var values) || values.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException($"ClassLocator benchmark manifest '{manifestPath}' has no '{propertyName}' array.");
        }
        // Non-string elements become null, so ["A", 3] turns into [A, null] and is reported as
        // containing an empty label.
        var result = values.EnumerateArray().Select(static value => value.ValueKind == JsonValueKind.String ? value.GetString() : null).ToArray();
        if (result.Any(string.IsNullOrWhiteSpace))
        {
            throw new InvalidOperationException($"ClassLocator benchmark manifest '{manifestPath}' contains an empty '{propertyName}' label.");
        }
        return result!;
    }

    /// <summary>
    /// Compares two label lists as case-insensitive sets after rejecting duplicates in each. On a
    /// mismatch it lists what actual lacks and what it adds.
    /// </summary>
    private static void EnsureSameSet(IReadOnlyList<string> actual, IReadOnlyList<string> expected, string actualDescription, string expectedDescription, string manifestPath)
    {
        EnsureUnambiguous(actual, actualDescription);
        EnsureUnambiguous(expected, expectedDescription);
        var actualSet = actual.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var expectedSet = expected.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Because both lists are already free of duplicates, set equality here also means both
        // lists have the same length.
        if (actualSet.SetEquals(expectedSet))
        {
            return;
        }
        var missing = expected.Where(label => !actualSet.Contains(label)).ToArray();
        var unexpected = actual.Where(label => !expectedSet.Contains(label)).ToArray();
        throw new InvalidOperationException(
            $"ClassLocator {actualDescription} in '{manifestPath}' do not match the {expectedDescription}. " +
            $"Missing: [{string.Join(", ", missing)}]. Unexpected: [{string.Join(", ", unexpected)}].");
    }

    /// <summary>
    /// Absent and null values pass. Bounds are inclusive and apply only when given, so without
    /// bounds any finite number is accepted.
    /// </summary>
    private static void ValidateOptionalFiniteNumber(JsonElement root, string propertyName, string manifestPath, double? minimum = null, double? maximum = null)
    {
        if (!root.TryGetProperty(propertyName, out var property) || property.ValueKind == JsonValueKind.Null)
        {
            return;
        }
        if (property.ValueKind != JsonValueKind.Number || !double.IsFinite(property.GetDouble())
            || (minimum.HasValue && property.GetDouble() < minimum.Value)
            || (maximum.HasValue && property.GetDouble() > maximum.Value))
        {
            throw new InvalidOperationException($"ClassLocator benchmark manifest '{manifestPath}' contains an invalid '{propertyName}'.");
        }
    }

    /// <summary>
    /// Checks that actual has no duplicates, has at least minimumCount entries, and contains only
    /// labels from allowed, ignoring case.
    /// </summary>
    private static void EnsureSubset(IReadOnlyList<string> actual, IReadOnlyList<string> allowed, string actualDescription, string allowedDescription, string manifestPath, int minimumCount = 0)
    {
        EnsureUnambiguous(actual, actualDescription);
        EnsureUnambiguous(allowed, allowedDescription);
        // The count is taken after the duplicate check, so case variants of one label cannot be
        // used to reach the minimum.
        if (actual.Count < minimumCount)
        {
            throw new InvalidOperationException($"ClassLocator {actualDescription} in '{manifestPath}' must contain at least {minimumCount} labels; found {actual.Count}.");
        }
        var allowedSet = allowed.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unexpected = actual.Where(label => !allowedSet.Contains(label)).ToArray();
        if (unexpected.Length != 0)
        {
            throw new InvalidOperationException($"ClassLocator {actualDescription} in '{manifestPath}' is not a subset of the {allowedDescription}. Unexpected: [{string.Join(", ", unexpected)}].");
        }
    }

    /// <summary>
    /// Throws on the first label that occurs more than once when case is ignored.
    /// </summary>
    private static void EnsureUnambiguous(IEnumerable<string> labels, string source)
    {
        // Groups keep first-seen order, and a group's key is the first spelling met. For
        // ["Invoice", "INVOICE"] the message names "Invoice".
        var duplicate = labels.GroupBy(static label => label, StringComparer.OrdinalIgnoreCase).FirstOrDefault(static group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new InvalidOperationException($"Duplicate or case-ambiguous {source} label '{duplicate.Key}'.");
        }
    }
}
