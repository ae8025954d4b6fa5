// Stand-in for Aspose.Imaging: loading raster images, their EXIF data (JPEG, TIFF frames) and saving as JPEG, handed on
// to Magick.NET (ImageMagick).
using Aspose.Imaging.Exif;
using Aspose.Imaging.FileFormats.Gif;
using Aspose.Imaging.FileFormats.Jpeg;
using Aspose.Imaging.FileFormats.Png;
using Aspose.Imaging.FileFormats.Tiff;
using ImageMagick;

namespace Aspose.Imaging
{
    public abstract class Image : IDisposable
    {
        protected Image(MagickImageCollection frames)
        {
            Frames0 = frames;
        }

        internal MagickImageCollection Frames0 { get; }

        public static Image Load(string filePath)
        {
            using var fs = File.OpenRead(filePath);
            return Load(fs);
        }

        public static Image Load(Stream stream)
        {
            var frames = new MagickImageCollection(stream);
            // Formats without a case here, BMP and WebP among them, load as a plain RasterImage,
            // unlike Aspose.Imaging, which returns its own format classes such as BmpImage.
            return frames[0].Format switch
            {
                MagickFormat.Jpeg or MagickFormat.Jpg => new JpegImage(frames),
                MagickFormat.Tiff or MagickFormat.Tif or MagickFormat.Tiff64 => new TiffImage(frames),
                MagickFormat.Png or MagickFormat.Png8 or MagickFormat.Png24 or MagickFormat.Png32 => new PngImage(frames),
                MagickFormat.Gif => new GifImage(frames),
                _ => new RasterImage(frames)
            };
        }

        public void Save(Stream stream, ImageOptionsBase options)
        {
            switch (options)
            {
                case Aspose.Imaging.ImageOptions.JpegOptions jpeg:
                    using (var img = (MagickImage)Frames0[0].Clone())
                    {
                        if (jpeg.ExifData == null)
                        {
                            img.RemoveProfile("exif");
                        }
                        if (jpeg.XmpData == null)
                        {
                            img.RemoveProfile("xmp");
                        }
                        img.Format = MagickFormat.Jpeg;
                        img.Write(stream);
                    }
                    break;
                // Any options other than JpegOptions throw here, unlike Aspose.Imaging, which also
                // saves with PngOptions, TiffOptions and the other format options.
                default:
                    throw new NotSupportedException("Aspose.Imaging stand-in: saving with " + options?.GetType().Name + " is not supported; only JpegOptions.");
            }
        }

        public void Dispose() => Frames0.Dispose();

        internal static JpegExifData ExifOf(IMagickImage image)
        {
            var profile = image.GetExifProfile();
            if (profile == null)
            {
                return null;
            }
            // Only DateTimeOriginal is copied from the EXIF profile, so every other tag is missing
            // here, unlike Aspose.Imaging, whose EXIF data carries many tags such as the camera
            // make and model.
            return new JpegExifData
            {
                DateTimeOriginal = profile.GetValue(ExifTag.DateTimeOriginal)?.Value
            };
        }
    }

    public class RasterImage : Image
    {
        internal RasterImage(MagickImageCollection frames) : base(frames)
        {
        }
    }

    public abstract class ImageOptionsBase
    {
    }
}

namespace Aspose.Imaging.ImageOptions
{
    public class JpegOptions : ImageOptionsBase
    {
        public JpegExifData ExifData { get; set; } = new JpegExifData();

        public object XmpData { get; set; } = new object();
    }
}

namespace Aspose.Imaging.Exif
{
    public class ExifData
    {
        public string DateTimeOriginal { get; set; }
    }

    public class JpegExifData : ExifData
    {
    }
}

namespace Aspose.Imaging.FileFormats.Jpeg
{
    public class JpegImage : RasterImage
    {
        internal JpegImage(MagickImageCollection frames) : base(frames)
        {
        }

        public JpegExifData ExifData => ExifOf(Frames0[0]);
    }
}

namespace Aspose.Imaging.FileFormats.Png
{
    public class PngImage : RasterImage
    {
        internal PngImage(MagickImageCollection frames) : base(frames)
        {
        }
    }
}

namespace Aspose.Imaging.FileFormats.Gif
{
    public class GifImage : RasterImage
    {
        internal GifImage(MagickImageCollection frames) : base(frames)
        {
        }
    }
}

namespace Aspose.Imaging.FileFormats.Tiff
{
    public class TiffImage : RasterImage
    {
        internal TiffImage(MagickImageCollection frames) : base(frames)
        {
        }

        public TiffFrame[] Frames => Frames0.Select(f => new TiffFrame(f)).ToArray();
    }

    public class TiffFrame
    {
        private readonly IMagickImage _frame;

        internal TiffFrame(IMagickImage frame)
        {
            _frame = frame;
        }

        public ExifData ExifData => Image.ExifOf(_frame);
    }
}

namespace Aspose.Imaging.FileFormats.Tiff.Enums
{
    public enum TiffCompressions
    {
        None = 1,
        CcittRle = 2,
        CcittFax3 = 3,
        CcittFax4 = 4,
        Lzw = 5,
        Jpeg = 7,
        Deflate = 8
    }
}
