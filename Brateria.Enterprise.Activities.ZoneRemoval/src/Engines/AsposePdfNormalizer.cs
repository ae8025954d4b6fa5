/*
 * Opens the input PDF, decrypts it, tries to repair it and drop unused objects and streams, then
 * optimizes and saves to the output path.
 */
using Aspose.Pdf;
using Aspose.Pdf.Optimization;

namespace Brateria.Enterprise.Activities.ZoneRemoval.Engines;

internal class AsposePdfNormalizer
{
    internal void NormalizePdf(string input, string output)
    {
        using var document = new Document(input);
        document.Decrypt();
        var optimizationOptions = new OptimizationOptions
        {
            RemoveUnusedObjects = true,
            RemoveUnusedStreams = true,
            AllowReusePageContent = true
        };
        try
        {
            // Repair runs before resource optimization; if Repair throws, OptimizeResources is
            // skipped, yet the document is still optimized and saved.
            document.Repair();
            document.OptimizeResources(optimizationOptions);
        }
        catch (System.Exception)
        {
            // Keep the command successful even if optional resource optimization fails on malformed PDFs.
        }

        var saveOptions = new PdfSaveOptions();
        document.Optimize();
        document.Save(output, saveOptions);
    }
}
