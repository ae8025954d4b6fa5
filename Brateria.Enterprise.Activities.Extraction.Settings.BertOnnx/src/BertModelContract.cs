using System.Collections.Generic;

namespace Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx
{
    /// <summary>
    /// The ONNX inference files of one ClassBuilder model version folder, with the labels in model
    /// output order. BenchmarkManifestPath is null when the folder has no benchmark manifest.
    /// </summary>
    public sealed record BertModelContract(
        string ActiveModelFolder,
        string InferenceFolder,
        string ModelPath,
        string TokenizerPath,
        string ConfigPath,
        IReadOnlyList<string> Labels,
        string? BenchmarkManifestPath);
}
