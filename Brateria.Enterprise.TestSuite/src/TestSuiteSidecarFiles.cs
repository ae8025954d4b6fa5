namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Provides deterministic sidecar path resolution for test suite flow documents.
/// </summary>
internal static class TestSuiteSidecarFiles
{
    /// <summary>
    /// Gets the OCRF sidecar path for one source document.
    /// </summary>
    /// <param name="documentFile">Source document path.</param>
    /// <returns>Deterministic OCRF sidecar path.</returns>
    public static string GetOcrFile(string documentFile)
    {
        // Appends instead of replacing the extension, so report.pdf maps to report.pdf.orf and two
        // sources differing only by extension get separate sidecars.
        return documentFile + ".orf";
    }

    /// <summary>
    /// Gets candidate WFD document sidecar paths for one source document in lookup order.
    /// </summary>
    /// <param name="documentFile">Source document path.</param>
    /// <returns>Candidate WFD sidecar paths.</returns>
    public static IEnumerable<string> GetWorkflowDocumentFiles(string documentFile)
    {
        // Order is lookup priority: report.pdf.wfd before report.wfd. For an extensionless path
        // both forms equal doc.wfd, and Distinct drops the duplicate, ignoring case.
        return new[]
            {
                documentFile + ".wfd",
                Path.ChangeExtension(documentFile, ".wfd")
            }
            .Where((file) => !string.IsNullOrWhiteSpace(file))
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds the first existing WFD document sidecar path for one source document.
    /// </summary>
    /// <param name="documentFile">Source document path.</param>
    /// <returns>Existing WFD sidecar path, or <c>null</c> when none exists.</returns>
    public static string FindWorkflowDocumentFile(string documentFile)
    {
        // Candidates are probed in order and null is returned when none exists.
        return GetWorkflowDocumentFiles(documentFile)
            .FirstOrDefault(File.Exists);
    }
}
