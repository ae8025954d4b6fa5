// Stand-in for Aspose.Pdf.Devices: page renderers. Pages are rendered by PDFtoImage (PDFium) and encoded by
// SkiaSharp (JPEG, PNG) or Magick.NET (multi-page TIFF).
using ImageMagick;
using SkiaSharp;

namespace Aspose.Pdf.Devices
{
    public sealed class Resolution
    {
        public Resolution(int value)
        {
            X = value;
            Y = value;
        }

        public Resolution(int valueX, int valueY)
        {
            X = valueX;
            Y = valueY;
        }

        public int X { get; set; }
        public int Y { get; set; }
    }

    public enum PageCoordinateType
    {
        MediaBox = 0,
        CropBox = 1
    }

    public enum FormPresentationMode
    {
        Production = 0,
        Editor = 1
    }

    public enum CompressionType
    {
        LZW = 0,
        CCITT4 = 1,
        CCITT3 = 2,
        RLE = 3,
        None = 4
    }

    public enum ColorDepth
    {
        Default = 0,
        Format8bpp = 1,
        Format4bpp = 2,
        Format1bpp = 3
    }

    public abstract class PageDevice
    {
        protected PageDevice(Resolution resolution)
        {
            Resolution = resolution ?? new Resolution(150);
        }

        public Resolution Resolution { get; }

        /// <summary>
        /// ImageDevice.Process reads neither CoordinateType nor FormPresentationMode, so setting
        /// them changes nothing here, unlike Aspose, which uses CoordinateType to render the page's
        /// crop box or media box.
        /// </summary>
        public PageCoordinateType CoordinateType { get; set; } = PageCoordinateType.CropBox;

        public FormPresentationMode FormPresentationMode { get; set; } = FormPresentationMode.Production;

        public void Process(Page page, string outputFileName)
        {
            using var stream = File.Create(outputFileName);
            Process(page, stream);
        }

        public abstract void Process(Page page, Stream output);
    }

    public abstract class ImageDevice : PageDevice
    {
        private readonly int? _width;
        private readonly int? _height;
        private readonly SKEncodedImageFormat _format;
        private readonly int _quality;

        protected ImageDevice(int? width, int? height, Resolution resolution, SKEncodedImageFormat format, int quality)
            : base(resolution)
        {
            _width = width;
            _height = height;
            _format = format;
            _quality = quality;
        }

        public override void Process(Page page, Stream output)
        {
            // Only Resolution.X reaches the renderer, and Y is not passed, unlike Aspose, which
            // takes the horizontal and vertical resolution separately.
            using var bitmap = PdfBackend.Render(page, _width, _height, Resolution.X);
            PdfBackend.Encode(bitmap, _format, _quality, output);
        }
    }

    public sealed class JpegDevice : ImageDevice
    {
        public JpegDevice(Resolution resolution, int quality)
            : base(null, null, resolution, SKEncodedImageFormat.Jpeg, quality)
        {
        }

        public JpegDevice(Resolution resolution)
            : this(resolution, 100)
        {
        }

        public JpegDevice(int width, int height, Resolution resolution, int quality)
            : base(width, height, resolution, SKEncodedImageFormat.Jpeg, quality)
        {
        }
    }

    public sealed class PngDevice : ImageDevice
    {
        public PngDevice(Resolution resolution)
            : base(null, null, resolution, SKEncodedImageFormat.Png, 100)
        {
        }

        public PngDevice(int width, int height, Resolution resolution)
            : base(width, height, resolution, SKEncodedImageFormat.Png, 100)
        {
        }
    }

    public sealed class TiffSettings
    {
        public CompressionType Compression { get; set; } = CompressionType.LZW;
        public ColorDepth Depth { get; set; } = ColorDepth.Default;
        public bool SkipBlankPages { get; set; }
    }

    /// <summary>Writes pages of a document into one multi-page TIFF.</summary>
    public sealed class TiffDevice
    {
        private readonly Resolution _resolution;
        private readonly TiffSettings _settings;

        public TiffDevice(Resolution resolution, TiffSettings settings)
        {
            _resolution = resolution ?? new Resolution(150);
            _settings = settings ?? new TiffSettings();
        }

        public TiffDevice(Resolution resolution)
            : this(resolution, new TiffSettings())
        {
        }

        public void Process(Document document, string outputFileName)
        {
            Process(document, 1, document.Pages.Count, outputFileName);
        }

        public void Process(Document document, Stream output)
        {
            using var images = RenderPages(document, 1, document.Pages.Count);
            images.Write(output, MagickFormat.Tiff);
        }

        public void Process(Document document, int fromPage, int toPage, string outputFileName)
        {
            using var images = RenderPages(document, fromPage, toPage);
            images.Write(outputFileName, MagickFormat.Tiff);
        }

        private MagickImageCollection RenderPages(Document document, int fromPage, int toPage)
        {
            if (_settings.SkipBlankPages)
            {
                // This stub throws when SkipBlankPages is set, unlike Aspose, which leaves blank
                // pages out of the TIFF.
                throw new NotSupportedException("Aspose.Pdf stand-in: TiffSettings.SkipBlankPages is not supported.");
            }
            var images = new MagickImageCollection();
            for (var number = fromPage; number <= toPage; number++)
            {
                using var bitmap = PdfBackend.Render(document.Pages[number], null, null, _resolution.X);
                using var png = new MemoryStream();
                PdfBackend.Encode(bitmap, SKEncodedImageFormat.Png, 100, png);
                png.Position = 0;
                var image = new MagickImage(png);
                image.Density = new Density(_resolution.X, _resolution.Y, DensityUnit.PixelsPerInch);
                switch (_settings.Depth)
                {
                    case ColorDepth.Format1bpp:
                        image.Threshold(new Percentage(50));
                        image.Depth = 1;
                        break;
                    case ColorDepth.Format4bpp:
                        image.Depth = 4;
                        break;
                    case ColorDepth.Format8bpp:
                        image.Depth = 8;
                        break;
                }
                image.Settings.Compression = _settings.Compression switch
                {
                    CompressionType.CCITT4 => CompressionMethod.Group4,
                    CompressionType.CCITT3 => CompressionMethod.Fax,
                    CompressionType.RLE => CompressionMethod.RLE,
                    CompressionType.None => CompressionMethod.NoCompression,
                    _ => CompressionMethod.LZW
                };
                if (_settings.Compression is CompressionType.CCITT3 or CompressionType.CCITT4 && _settings.Depth != ColorDepth.Format1bpp)
                {
                    image.Threshold(new Percentage(50));
                    image.Depth = 1;
                }
                images.Add(image);
            }
            return images;
        }
    }
}
