using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>
/// What provision-bert-model-root asks for: a validated bootstrap model version, the model root it
/// becomes the active model of, where the root's settings.json goes, an optional validation result
/// of the bootstrap model, an optional base model for later training, the training time budget,
/// and whether an existing root may be replaced (it is moved to a backup folder first).
/// </summary>
public sealed record BertModelRootProvisionRequest(
    string BootstrapModelFolder,
    string ModelRoot,
    string SettingsPath,
    string? OnnxValidationPath,
    string? BaseModelFolder,
    int MaxTrainSeconds,
    bool Force);

/// <summary>
/// Makes a ClassBuilder model root from a bootstrap model version: models/bootstrap keeps the
/// version as given, models/active is the copy the locators load, and settings.json holds the
/// catalog in the model's output order.
/// </summary>
public sealed class BertModelRootProvisioner
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public BertModelRootProvisionResult Provision(BertModelRootProvisionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var bootstrap = Path.GetFullPath(request.BootstrapModelFolder);
        var root = Path.GetFullPath(request.ModelRoot);
        var settingsPath = Path.GetFullPath(request.SettingsPath);
        if (request.MaxTrainSeconds < 1 || request.MaxTrainSeconds > ModelSettings.MaximumSupportedTrainEventSeconds)
            throw new ArgumentOutOfRangeException(nameof(request), "MaxTrainSeconds must be between 1 and " + ModelSettings.MaximumSupportedTrainEventSeconds + ".");
        if (ClassBuilderModelLayout.IsPathWithin(bootstrap, root) || ClassBuilderModelLayout.IsPathWithin(root, bootstrap))
            throw new IOException("The bootstrap model and the model root must be separate folders.");

        // All checks run before anything is written: the model contract (labels from id2label),
        // the validation result and the base model.
        var contract = BertModelContractInspector.InspectActiveModelFolder(bootstrap);
        var catalogLabels = contract.Labels.ToArray();
        var activeLabels = catalogLabels.Where(label => !label.Equals(BertModelContractInspector.UnknownLabel, StringComparison.OrdinalIgnoreCase)).ToArray();
        BertModelContractInspector.ValidateLabels(contract, activeLabels);
        if (request.OnnxValidationPath is not null)
        {
            using var validation = JsonDocument.Parse(File.ReadAllText(request.OnnxValidationPath));
            if (validation.RootElement.ValueKind != JsonValueKind.Object ||
                validation.RootElement.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False)
                throw new InvalidDataException($"The ONNX validation result '{request.OnnxValidationPath}' does not report a successful validation.");
        }
        var baseModel = request.BaseModelFolder is null ? null : Path.GetFullPath(request.BaseModelFolder);
        if (baseModel is not null && !Directory.Exists(baseModel))
            throw new DirectoryNotFoundException($"Base model folder does not exist: '{baseModel}'.");
        var (bootstrapCount, trainingCount, calibrationCount, perLabel) = ReadManifestCounts(contract.BenchmarkManifestPath);

        // A non-empty root is replaced only with Force; it is kept whole under a backup name.
        string? backup = null;
        if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any())
        {
            if (!request.Force)
                throw new IOException($"Model root '{root}' is not empty. Use --force to replace it (the current root is kept as a backup).");
            backup = root.TrimEnd(Path.DirectorySeparatorChar) + ".backup-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff");
            Directory.Move(root, backup);
        }
        if (File.Exists(settingsPath) && !request.Force && !ClassBuilderModelLayout.IsPathWithin(settingsPath, root))
            throw new IOException($"Settings file '{settingsPath}' exists. Use --force to replace it.");

        var models = ClassBuilderModelLayout.ResolveModelsFolder(root);
        var bootstrapFolder = Path.Combine(models, "bootstrap");
        var active = Path.Combine(models, "active");
        CopyFolder(bootstrap, bootstrapFolder);
        CopyFolder(bootstrap, active);
        foreach (var label in activeLabels)
            Directory.CreateDirectory(Path.Combine(ClassBuilderModelLayout.GetTrainingDataFolder(root), label));

        var settings = new ModelSettings
        {
            CatalogLabels = catalogLabels.ToList(),
            MaximumTrainEventSeconds = request.MaxTrainSeconds,
            OptimizationRecipe = new BertTrainingRecipe { BaseModelPath = baseModel ?? string.Empty, ConvertToOnnx = true }
        };
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        var tmp = settingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Json), new UTF8Encoding(false));
        File.Move(tmp, settingsPath, true);

        return new BertModelRootProvisionResult(root, active, settingsPath, bootstrapFolder, backup, catalogLabels, activeLabels,
            bootstrapCount, trainingCount, calibrationCount, perLabel);
    }

    /// <summary>
    /// Counts from the bootstrap's benchmark-manifest.json (trainingDocuments, calibrationDocuments,
    /// trainingDocumentsByLabel); the bootstrap count is its training documents, as validate-bert-model
    /// reports it. A model without a manifest has zero counts.
    /// </summary>
    private static (int Bootstrap, int Training, int Calibration, IReadOnlyDictionary<string, int> PerLabel) ReadManifestCounts(string? manifestPath)
    {
        var perLabel = new Dictionary<string, int>(StringComparer.Ordinal);
        if (manifestPath is null)
            return (0, 0, 0, perLabel);
        using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
        var root = manifest.RootElement;
        int Read(string name) => root.TryGetProperty(name, out var value) && value.TryGetInt32(out var count) && count >= 0 ? count : 0;
        if (root.TryGetProperty("trainingDocumentsByLabel", out var byLabel) && byLabel.ValueKind == JsonValueKind.Object)
            foreach (var item in byLabel.EnumerateObject())
                if (item.Value.TryGetInt32(out var count))
                    perLabel[item.Name] = count;
        var training = Read("trainingDocuments");
        var calibration = Read("calibrationDocuments");
        return (training, training, calibration, perLabel);
    }

    private static void CopyFolder(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, directory)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)), true);
    }
}
