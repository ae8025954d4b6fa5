/*
 * Runs the internal image cleanup on small generated images and checks the pixels it writes, and
 * round-trips a cleanup profile through XML. The deskew and mono tests each draw an image with
 * Magick.NET into a fresh folder, run ImageCleaner.PerformCleanup on that one file and read back
 * the path it returns. DarkRows measures how tall the black bar is before and after.
 */
using System.Xml;
using Brateria.Enterprise.Activities.ImageCleanup;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Common.Structures;
using ImageMagick;
using ImageMagick.Drawing;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class ImageCleanerTests
{
    [Fact]
    public void ASkewedScanComesBackStraightBesideTheOriginal()
    {
        var folder = TestPdf.NewFolder();
        var scan = Path.Combine(folder, "scan.png");
        using (var image = new MagickImage(MagickColors.White, 800, 600))
        {
            // A 21-row black bar from y 290 to 310 across the middle. After a 6 degree turn, its
            // 600-pixel length alone spans about 600 × sin 6° ≈ 63 rows. That is why the rotated
            // input is expected above 60 dark rows and a straightened copy below 30.
            new Drawables().FillColor(MagickColors.Black).Rectangle(100, 290, 700, 310).Draw(image);
            // The corners that the rotation uncovers are filled white, so they are not counted as
            // dark rows.
            image.BackgroundColor = MagickColors.White;
            image.Rotate(6);
            image.Write(scan);
        }
        // RescalePerc 100 asks for no rescaling, so deskew is the change under test.
        var settings = new CleanupSettings { CleanupProcess = CleanupProcess.Internal, RescalePerc = 100 };
        settings.Deskew.IsEnabled = true;

        var output = new ImageCleaner(new Progress<ProgressMessage>(), 1, CancellationToken.None)
            .PerformCleanup(new List<string> { scan }, settings);

        // The cleaned file is written beside the input with _ct added before the extension. The
        // input keeps its skew, as the next check on scan shows.
        Assert.Equal(new[] { Path.Combine(folder, "scan_ct.png") }, output);
        Assert.True(DarkRows(scan) > 60);
        Assert.True(DarkRows(output[0]) < 30, $"bar still spans {DarkRows(output[0])} rows");
    }

    [Fact]
    public void MonoByThresholdTurnsGreyAboveThirtyPercentWhiteAndBelowBlack()
    {
        var folder = TestPdf.NewFolder();
        var scan = Path.Combine(folder, "scan.png");
        using (var image = new MagickImage(new MagickColor("#666666"), 100, 100))
        {
            // The left half (x 0 to 49) is #333333, about 20% brightness, and the right half stays
            // #666666, about 40%. They sit on either side of the 30% threshold the test expects,
            // so one half must turn black and the other white.
            new Drawables().FillColor(new MagickColor("#333333")).Rectangle(0, 0, 49, 99).Draw(image);
            image.Write(scan);
        }
        var settings = new CleanupSettings { CleanupProcess = CleanupProcess.Internal, RescalePerc = 100, ImageColorMode = ImageColorModes.Mono };
        settings.ConvertMonoSettings.MonoConversionMode = MonoConversionModes.Treshold;

        var output = new ImageCleaner(new Progress<ProgressMessage>(), 1, CancellationToken.None)
            .PerformCleanup(new List<string> { scan }, settings);

        using var result = new MagickImage(output[0]);
        using var pixels = result.GetPixels();
        // x 10 lies in the darker half and x 90 in the lighter one. Channel 0 reads 0 for black
        // and 255 for white.
        Assert.Equal(0, pixels.GetPixel(10, 50)!.GetChannel(0));
        Assert.Equal(255, pixels.GetPixel(90, 50)!.GetChannel(0));
    }

    [Fact]
    public void DeshadeValuesComeBackFromTheSavedProfile()
    {
        var saved = new CleanupSettings { Name = "Clean" };
        saved.Deshade.MinWidth = 40;
        saved.Deshade.MaxSpeckleHeight = 7;
        saved.Deshade.Unit = MeasurementUnits.Metric;
        var xml = new XmlDocument();
        xml.AppendChild(saved.SaveToXml(xml));

        // The cast is needed because LoadFromXml's result is not typed as CleanupSettings. The
        // loaded object starts as a fresh instance, so matching values can only come from the XML.
        var loaded = (CleanupSettings)new CleanupSettings().LoadFromXml(xml.DocumentElement!, false);

        Assert.Equal((40, 7, MeasurementUnits.Metric), (loaded.Deshade.MinWidth, loaded.Deshade.MaxSpeckleHeight, loaded.Deshade.Unit));
    }

    /// <summary>
    /// Counts the rows that hold at least one pixel darker than 64 after conversion to grey. The
    /// white corners never count, so only the bar contributes.
    /// </summary>
    private static int DarkRows(string file)
    {
        using var image = new MagickImage(file);
        image.ColorSpace = ColorSpace.Gray;
        using var pixels = image.GetPixels();
        var rows = 0;
        for (var y = 0; y < image.Height; y++)
        {
            var row = pixels.GetArea(0, y, image.Width, 1)!;
            // GetArea returns the row interleaved by channel, so x * ChannelCount is the first
            // channel of pixel x, which is the grey value here.
            if (Enumerable.Range(0, (int)image.Width).Any(x => row[x * image.ChannelCount] < 64)) rows++;
        }
        return rows;
    }
}
