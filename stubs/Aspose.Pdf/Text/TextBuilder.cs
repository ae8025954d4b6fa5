// Stand-in for Aspose.Pdf.Text: TextBuilder and ImagePlacementAbsorber. Text is drawn by PDFsharp at the
// fragment's position (an alpha-0 colour gives invisible but extractable text); image placements are
// read by PdfPig.
using PdfSharp.Drawing;

namespace Aspose.Pdf.Text
{
    public sealed class TextBuilder
    {
        private readonly Page _page;

        public TextBuilder(Page page)
        {
            _page = page;
        }

        public void AppendText(TextFragment fragment)
        {
            var font = fragment.TextState.ToXFont();
            var color = fragment.TextState.ForegroundColor.ToXColor();
            if (fragment.TextState.RenderingMode == TextRenderingMode.Invisible)
            {
                color.A = 0;
            }
            var position = fragment.Position ?? new Position(0, 0);
            var pageHeight = _page.Sharp.Height.Point;
            using (var gfx = XGraphics.FromPdfPage(_page.Sharp, XGraphicsPdfPageOptions.Append))
            {
                var origin = new XPoint(position.XIndent, pageHeight - position.YIndent);
                var scale = fragment.TextState.HorizontalScaling / 100.0;
                if (scale > 0 && Math.Abs(scale - 1) > 0.001)
                {
                    gfx.ScaleAtTransform(scale, 1, origin);
                }
                gfx.DrawString(fragment.Text ?? "", font, new XSolidBrush(color), origin, XStringFormats.BaseLineLeft);
            }
            _page.Owner.Changed();
        }
    }
}

namespace Aspose.Pdf
{
    /// <summary>
    /// Only Rectangle and Resolution are filled in this stub. Aspose's ImagePlacement also exposes
    /// the placed image and its page.
    /// </summary>
    public sealed class ImagePlacement
    {
        internal ImagePlacement(Rectangle rectangle, Devices.Resolution resolution)
        {
            Rectangle = rectangle;
            Resolution = resolution;
        }

        public Rectangle Rectangle { get; }

        /// <summary>Pixels per inch of the image as placed: its samples over its size on the page (72 points an inch).</summary>
        public Devices.Resolution Resolution { get; }
    }

    public sealed class ImagePlacementAbsorber
    {
        public List<ImagePlacement> ImagePlacements { get; } = new();

        public void Visit(Page page)
        {
            using var pig = PdfBackend.OpenPig(page.Owner);
            foreach (var image in pig.GetPage(page.Number).GetImages())
            {
                var b = image.Bounds;
                var resolution = new Devices.Resolution(
                    b.Width > 0 ? (int)Math.Round(image.WidthInSamples * 72 / b.Width) : 0,
                    b.Height > 0 ? (int)Math.Round(image.HeightInSamples * 72 / b.Height) : 0);
                ImagePlacements.Add(new ImagePlacement(new Rectangle(b.Left, b.Bottom, b.Right, b.Top), resolution));
            }
        }
    }
}
