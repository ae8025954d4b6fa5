// Stand-in for Aspose.Pdf.Optimization: OptimizationOptions for Document.OptimizeResources.
namespace Aspose.Pdf.Optimization
{
    public sealed class OptimizationOptions
    {
        public bool RemoveUnusedObjects { get; set; }
        public bool RemoveUnusedStreams { get; set; }
        public bool LinkDuplcateStreams { get; set; }
        public bool AllowReusePageContent { get; set; }
        public ImageCompressionOptions ImageCompressionOptions { get; } = new();
    }

    public sealed class ImageCompressionOptions
    {
        public bool CompressImages { get; set; }
        public int ImageQuality { get; set; } = 100;
    }
}
