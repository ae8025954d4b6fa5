using System.Collections.Generic;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    /// <summary>Exact ONNX inference contract required by one ClassLocator object.</summary>
    /// <param name="ActiveModelFolder">Full active model folder.</param>
    /// <param name="InferenceFolder">Complete ONNX inference folder.</param>
    /// <param name="ModelPath">Full ONNX model path.</param>
    /// <param name="TokenizerPath">Full tokenizer path.</param>
    /// <param name="ConfigPath">Full model label configuration path.</param>
    /// <param name="Labels">Labels in model output order.</param>
    /// <param name="BenchmarkManifestPath">Optional packaged benchmark manifest.</param>
    /// <remarks>
    /// Record equality compares Labels by reference, not by their elements.
    /// </remarks>
    public sealed record ClassLocatorModelContract(
        string ActiveModelFolder,
        string InferenceFolder,
        string ModelPath,
        string TokenizerPath,
        string ConfigPath,
        IReadOnlyList<string> Labels,
        string BenchmarkManifestPath);
}
