// Stand-in for Aspose.Pdf: Color (RGB with alpha).
namespace Aspose.Pdf
{
    public sealed class Color
    {
        private Color(byte a, byte r, byte g, byte b)
        {
            A = a;
            R = r;
            G = g;
            B = b;
        }

        internal byte A { get; }
        internal byte R { get; }
        internal byte G { get; }
        internal byte B { get; }

        public static Color Black => new(255, 0, 0, 0);
        public static Color White => new(255, 255, 255, 255);
        public static Color Red => new(255, 255, 0, 0);
        public static Color Transparent => new(0, 255, 255, 255);
        public static Color Blue => new(255, 0, 0, 255);
        public static Color Green => new(255, 0, 128, 0);
        public static Color Orange => new(255, 255, 165, 0);
        public static Color Yellow => new(255, 255, 255, 0);

        /// <summary>Components from 0 to 1, as Aspose takes them.</summary>
        public static Color FromRgb(double r, double g, double b) =>
            new(255, (byte)Math.Round(Math.Clamp(r, 0, 1) * 255), (byte)Math.Round(Math.Clamp(g, 0, 1) * 255), (byte)Math.Round(Math.Clamp(b, 0, 1) * 255));

        public static Color FromRgb(System.Drawing.Color color) => new(color.A, color.R, color.G, color.B);

        public static Color FromArgb(int a, int r, int g, int b) => new((byte)a, (byte)r, (byte)g, (byte)b);

        public static Color FromArgb(int r, int g, int b) => new(255, (byte)r, (byte)g, (byte)b);

        internal PdfSharp.Drawing.XColor ToXColor() => PdfSharp.Drawing.XColor.FromArgb(A, R, G, B);
    }
}
