using System;
using System.IO;
using System.Text.Json;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx
{
    /// <summary>
    /// Настройки ONNX-классификатора для одной версии модели в корне ClassBuilder.
    /// Reads what the version folder and the root declare: the ONNX folder "onnx", the temperature
    /// from the benchmark (or legacy) manifest, the window strategy of its recipe and the root's
    /// inference chunks. Missing files keep the option defaults.
    /// </summary>
    public sealed class BertModelSettings : TextClassifierOnnxOptions
    {
        public static BertModelSettings Load(string modelRoot, string modelFolder)
        {
            if (string.IsNullOrWhiteSpace(modelFolder))
                throw new ArgumentException("A model version folder is required.", nameof(modelFolder));
            var folder = Path.GetFullPath(modelFolder);
            var settings = new BertModelSettings
            {
                LocalModelPath = Path.Combine(folder, "onnx"),
                ModelVersion = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            };
            var manifestPath = ClassBuilderModelLayout.ResolveManifestPath(folder);
            if (manifestPath != null)
            {
                using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
                var root = manifest.RootElement;
                if (root.TryGetProperty("temperature", out var temperature) && temperature.ValueKind == JsonValueKind.Number)
                    settings.BestT = temperature.GetDouble();
                if (root.TryGetProperty("recipe", out var recipe) && recipe.ValueKind == JsonValueKind.Object
                    && recipe.TryGetProperty("windowStrategy", out var strategy) && strategy.ValueKind == JsonValueKind.String)
                    settings.WindowStrategy = strategy.GetString() ?? settings.WindowStrategy;
            }
            var rootSettings = string.IsNullOrWhiteSpace(modelRoot) ? null : Path.Combine(Path.GetFullPath(modelRoot), "settings.json");
            if (rootSettings != null && File.Exists(rootSettings))
            {
                using var json = JsonDocument.Parse(File.ReadAllText(rootSettings));
                foreach (var property in json.RootElement.EnumerateObject())
                    if (property.Name.Equals("inferenceChunks", StringComparison.OrdinalIgnoreCase)
                        && property.Value.TryGetInt32(out var chunks) && chunks > 0)
                        settings.InferenceChunks = chunks;
            }
            return settings;
        }
    }
}
