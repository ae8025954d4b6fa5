using Aspose.Pdf;
using Aspose.Pdf.Optimization;
using System;

namespace Brateria.Enterprise.Common.Helpers
{
    /// <summary>
    /// Writes a copy of a PDF with unused and duplicate objects left out. The callers compare the
    /// sizes and keep the copy only when it is smaller.
    /// </summary>
    public sealed class PdfSizeOptimizer
    {
        /// <summary>
        /// Optimizes inFile into outFile; inFile is left as it is.
        /// </summary>
        public void Optimize(String inFile, String outFile)
        {
            using (Document document = new Document( inFile ))
            {
                document.OptimizeResources( new OptimizationOptions
                {
                    RemoveUnusedObjects = true,
                    RemoveUnusedStreams = true,
                    AllowReusePageContent = true
                } );
                document.Save( outFile );
            }
        }
    }
}
