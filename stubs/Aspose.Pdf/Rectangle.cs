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

        /// <summary>With normalizeCoordinates the corners are sorted, so LLX &lt;= URX and LLY &lt;= URY.</summary>
        public Rectangle(double llx, double lly, double urx, double ury, bool normalizeCoordinates)
            : this(normalizeCoordinates ? Math.Min(llx, urx) : llx, normalizeCoordinates ? Math.Min(lly, ury) : lly,
                normalizeCoordinates ? Math.Max(llx, urx) : urx, normalizeCoordinates ? Math.Max(lly, ury) : ury)
        {
        }

        public double LLX { get; set; }
        public double LLY { get; set; }
        public double URX { get; set; }
        public double URY { get; set; }
        public double Width => URX - LLX;
        public double Height => URY - LLY;

        public bool IsIntersect(Rectangle other) =>
            other != null && LLX <= other.URX && other.LLX <= URX && LLY <= other.URY && other.LLY <= URY;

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
