// Stand-in for Aspose.Drawing: Bitmap (an SKBitmap) and the plain value types the project names
// (Color, Point, Rectangle). Aspose.Drawing.Imaging and Aspose.Drawing.Text are named by the project's
// usings only, so each holds one type of the library to exist for them.
using SkiaSharp;

namespace Aspose.Drawing
{
    public class Image : IDisposable
    {
        internal SKBitmap Skia { get; }

        internal Image(SKBitmap skia)
        {
            Skia = skia;
        }

        public int Width => Skia.Width;

        public int Height => Skia.Height;

        public void Save(Stream stream)
        {
            using var image = SKImage.FromBitmap(Skia);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            data.SaveTo(stream);
        }

        public void Save(string filename)
        {
            using var stream = File.Create(filename);
            Save(stream);
        }

        public void Dispose()
        {
            Skia.Dispose();
        }
    }

    public sealed class Bitmap : Image
    {
        public Bitmap(int width, int height)
            : base(new SKBitmap(width, height))
        {
        }

        public Bitmap(Stream stream)
            : base(SKBitmap.Decode(stream) ?? throw new ArgumentException("The stream holds no image that SkiaSharp can decode."))
        {
        }

        internal Bitmap(SKBitmap skia)
            : base(skia)
        {
        }

        /// <summary>Wraps an SKBitmap (used by the other Aspose stand-ins).</summary>
        public static Bitmap FromSkia(SKBitmap skia) => new(skia);
    }

    public readonly struct Color
    {
        private Color(byte a, byte r, byte g, byte b)
        {
            A = a;
            R = r;
            G = g;
            B = b;
        }

        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }

        public static Color Black => new(255, 0, 0, 0);
        public static Color White => new(255, 255, 255, 255);
        public static Color Transparent => new(0, 255, 255, 255);

        /// <summary>
        /// Values outside 0 to 255 wrap through the byte cast in this stub (256 gives 0), here and
        /// in the four-argument overload, rather than throwing ArgumentException as the library
        /// does.
        /// </summary>
        public static Color FromArgb(int r, int g, int b) => new(255, (byte)r, (byte)g, (byte)b);

        public static Color FromArgb(int a, int r, int g, int b) => new((byte)a, (byte)r, (byte)g, (byte)b);
    }

    public struct Point
    {
        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; set; }
        public int Y { get; set; }
    }

    public struct Rectangle
    {
        public Rectangle(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}

namespace Aspose.Drawing.Imaging
{
    public sealed class ImageFormat
    {
        private ImageFormat()
        {
        }

        public static ImageFormat Png { get; } = new();
    }
}

namespace Aspose.Drawing.Text
{
    public enum TextRenderingHint
    {
        SystemDefault = 0,
        AntiAlias = 4
    }
}
