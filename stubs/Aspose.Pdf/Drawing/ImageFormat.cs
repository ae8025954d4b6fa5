// Stand-in for Aspose.Pdf.Drawing: ImageFormat, the image kinds the project asks for.
namespace Aspose.Pdf.Drawing
{
    public sealed class ImageFormat
    {
        private readonly string _name;

        private ImageFormat(string name)
        {
            _name = name;
        }

        public static ImageFormat Tiff { get; } = new("Tiff");
        public static ImageFormat Bmp { get; } = new("Bmp");
        public static ImageFormat Jpeg { get; } = new("Jpeg");
        public static ImageFormat Png { get; } = new("Png");

        public override string ToString() => _name;
    }
}
