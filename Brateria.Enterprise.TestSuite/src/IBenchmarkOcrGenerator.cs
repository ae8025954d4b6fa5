using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Generates OCR results for benchmark documents.
/// </summary>
public interface IBenchmarkOcrGenerator
{
    /// <summary>
    /// Generates OCR results for one document.
    /// </summary>
    /// <param name="path">Document path.</param>
    /// <param name="locator">Format locator.</param>
    /// <param name="progress">Progress receiver.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>OCR results.</returns>
    List<OcrResult> Generate(
        string path,
        FormatLocator locator,
        IProgress<ProgressMessage> progress,
        CancellationToken cancellationToken);
}
