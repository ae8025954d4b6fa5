// Stand-in for Aspose.Pdf: Rectangle (points, lower-left origin) and Rotation.
namespace Aspose.Pdf
{
    public sealed class Rectangle
    {
        public Rectangle(double llx, double lly, double urx, double ury)
        {
            LLX = llx;
            LLY = lly;
            URX = urx;
            URY = ury;
        }

        public double LLX { get; set; }
        public double LLY { get; set; }
        public double URX { get; set; }
        public double URY { get; set; }
        public double Width => URX - LLX;
        public double Height => URY - LLY;

        internal static Rectangle From(PdfSharp.Pdf.PdfRectangle r)
        {
            return new Rectangle(r.X1, r.Y1, r.X2, r.Y2);
        }

        public override string ToString() => $"{LLX},{LLY},{URX},{URY}";
    }

    public enum Rotation
    {
        None = 0,
        on90 = 1,
        on180 = 2,
        on270 = 3,
        AsIs = 4
    }
}
