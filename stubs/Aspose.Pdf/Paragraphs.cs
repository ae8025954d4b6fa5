// Stand-in for Aspose.Pdf: Page.Paragraphs with Image and TextFragment. Paragraphs are laid on the page by
// PDFsharp when the document is written: images from the top-left margin corner, scaled into the content
// area (or to FixWidth/FixHeight), text fragments at their Position or one line below the other. Images PDFsharp
// cannot read go through Magick.NET first.
using System.Collections;
using PdfSharp.Drawing;

namespace Aspose.Pdf
{
    public abstract class BaseParagraph
    {
    }

    public sealed class Image : BaseParagraph
    {
        public Stream ImageStream { get; set; }
        public string File { get; set; }
        public double FixWidth { get; set; }
        public double FixHeight { get; set; }
        /// <summary>
        /// IsBlackWhite is stored but never read when the page is drawn, so the image keeps its
        /// colours in this stub. Aspose draws such an image in black and white.
        /// </summary>
        public bool IsBlackWhite { get; set; }
    }

    public sealed class Paragraphs : IEnumerable<BaseParagraph>
    {
        private readonly Page _page;
        private readonly List<BaseParagraph> _items = new();

        internal Paragraphs(Page page)
        {
            _page = page;
        }

        public int Count => _items.Count;

        public void Add(BaseParagraph paragraph)
        {
            _items.Add(paragraph);
            _page.Owner.Changed();
        }

        internal void Flush()
        {
            if (_items.Count == 0)
            {
                return;
            }
            PdfBackend.EnsureFonts();
            var margin = _page.PageInfo.Margin;
            var pageWidth = _page.Sharp.Width.Point;
            var pageHeight = _page.Sharp.Height.Point;
            var contentWidth = Math.Max(1, pageWidth - margin.Left - margin.Right);
            var contentHeight = Math.Max(1, pageHeight - margin.Top - margin.Bottom);
            var top = margin.Top;
            using (var gfx = XGraphics.FromPdfPage(_page.Sharp, XGraphicsPdfPageOptions.Append))
            {
                foreach (var paragraph in _items)
                {
                    switch (paragraph)
                    {
                        case Image image:
                        {
                            using var stream = image.ImageStream != null ? Rewound(image.ImageStream) : System.IO.File.OpenRead(image.File);
                            using var x = OpenImage(stream);
                            double w = image.FixWidth, h = image.FixHeight;
                            if (w <= 0 && h <= 0)
                            {
                                // An image is shrunk to fit the height left below the earlier
                                // paragraphs and is never moved to a new page. Aspose instead
                                // carries paragraphs that do not fit onto further pages.
                                var scale = Math.Min(1, Math.Min(contentWidth / x.PointWidth, (contentHeight - (top - margin.Top)) / x.PointHeight));
                                w = x.PointWidth * scale;
                                h = x.PointHeight * scale;
                            }
                            else if (w <= 0)
                            {
                                w = h / x.PointHeight * x.PointWidth;
                            }
                            else if (h <= 0)
                            {
                                h = w / x.PointWidth * x.PointHeight;
                            }
                            gfx.DrawImage(x, margin.Left, top, w, h);
                            top += h;
                            break;
                        }
                        case Text.TextFragment fragment:
                        {
                            var font = fragment.TextState.ToXFont();
                            var brush = new XSolidBrush(fragment.TextState.ForegroundColor.ToXColor());
                            if (fragment.Position != null)
                            {
                                gfx.DrawString(fragment.Text ?? "", font, brush, fragment.Position.XIndent, pageHeight - fragment.Position.YIndent, XStringFormats.BaseLineLeft);
                            }
                            else
                            {
                                top += font.GetHeight();
                                gfx.DrawString(fragment.Text ?? "", font, brush, margin.Left, top, XStringFormats.BaseLineLeft);
                            }
                            break;
                        }
                        default:
                            throw new NotSupportedException($"Aspose.Pdf stand-in: the paragraph {paragraph.GetType().Name} is not supported.");
                    }
                }
            }
            _items.Clear();
        }

        /// <summary>
        /// PDFsharp reads the common kinds of JPEG, PNG, BMP and GIF; any other image (TIFF, a 1-bit or
        /// palette PNG ...) is handed to it as an 8-bit PNG written by Magick.NET (its first frame).
        /// </summary>
        private static PdfSharp.Drawing.XImage OpenImage(Stream stream)
        {
            try
            {
                return PdfSharp.Drawing.XImage.FromStream(stream);
            }
            catch (Exception) when (stream.CanSeek)
            {
                stream.Position = 0;
                using var magick = new ImageMagick.MagickImage(stream);
                var png = new MemoryStream(magick.ToByteArray(magick.HasAlpha ? ImageMagick.MagickFormat.Png32 : ImageMagick.MagickFormat.Png24));
                return PdfSharp.Drawing.XImage.FromStream(png);
            }
        }

        private static Stream Rewound(Stream stream)
        {
            var ms = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(ms);
            ms.Position = 0;
            return ms;
        }

        public IEnumerator<BaseParagraph> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The content streams of a page (only their count is read).</summary>
    public sealed class OperatorCollection
    {
        internal OperatorCollection(int count)
        {
            Count = count;
        }

        public int Count { get; }
    }
}
