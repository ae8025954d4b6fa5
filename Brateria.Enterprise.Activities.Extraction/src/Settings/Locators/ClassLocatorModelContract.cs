using System.Collections.Generic;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
    /// <summary>
    /// Record equality compares Labels by reference, not by their elements.
    /// </summary>
    public sealed record ClassLocatorModelContract(
        string ActiveModelFolder,
        string InferenceFolder,
        string ModelPath,
        string TokenizerPath,
        string ConfigPath,
        IReadOnlyList<string> Labels,
        string BenchmarkManifestPath);
}
