using Brateria.Enterprise.Common.Helpers;
using SkiaSharp;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class ValidationPageTests
{
    [Fact]
    public void EveryPdfPageBecomesAJpegAndAThumbnailOfTheAskedWidth()
    {
        var folder = TestPdf.NewFolder();
        var pdf = TestPdf.Write(Path.Combine(folder, "in.pdf"), "first page", "second page");

        using var creator = new AsposeValidationPageCreator();
        // Asks for pages 300 px wide and thumbnails no larger than 50 px either way.
        var pages = creator.ProcessPdf(pdf, Path.Combine(folder, "page"), 300, 50);

        Assert.Equal(new[] { 0, 1 }, pages.Select(p => p.Index));
        using var image = SKBitmap.Decode(pages[1].FileName);
        Assert.Equal(300, image.Width);
        // The letter-sized page stays taller than wide when scaled.
        Assert.True(image.Height > image.Width);
        // The thumbnail name is the given prefix, the page index and "_min.jpg".
        Assert.Equal(Path.Combine(folder, "page1_min.jpg"), pages[1].Thumbnail);
        Assert.True(pages[1].ThumbnailWidth <= 50 && pages[1].ThumbnailHeight <= 50);
    }

    [Fact]
    public void AMissingPdfIsRefusedBeforeAnythingIsWritten()
    {
        var folder = TestPdf.NewFolder();
        using var creator = new AsposeValidationPageCreator();
        // A missing input must throw before any page file exists.
        Assert.Throws<FileNotFoundException>(() => creator.ProcessPdf(Path.Combine(folder, "none.pdf"), Path.Combine(folder, "page")));
        Assert.Empty(Directory.GetFiles(folder));
    }
}
