namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators;

using System.Text.Json;

/// <summary>Exact ONNX inference contract required by one ClassLocator object.</summary>
/// <param name="ActiveModelFolder">Full active model folder.</param>
/// <param name="InferenceFolder">Complete ONNX inference folder.</param>
/// <param name="ModelPath">Full ONNX model path.</param>
/// <param name="TokenizerPath">Full tokenizer path.</param>
/// <param name="ConfigPath">Full model label configuration path.</param>
/// <param name="Labels">Labels in model output order.</param>
/// <param name="BenchmarkManifestPath">Optional packaged benchmark manifest.</param>
public sealed record ClassLocatorModelContract(
    string ActiveModelFolder,
    string InferenceFolder,
    string ModelPath,
    string TokenizerPath,
    string ConfigPath,
    IReadOnlyList<string> Labels,
    string? BenchmarkManifestPath);
