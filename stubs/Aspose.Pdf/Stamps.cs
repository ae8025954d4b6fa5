// Stand-in for Aspose.Pdf: TextStamp, ImageStamp and Page.AddStamp, drawn onto the page by PDFsharp
// (coordinates in points from the lower-left corner, as in Aspose).
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Aspose.Pdf
{
    public enum HorizontalAlignment
    {
        None = 0,
        Left = 1,
        Center = 2,
        Right = 3,
        Justify = 4
    }

    public enum VerticalAlignment
    {
        None = 0,
        Top = 1,
        Center = 2,
        Bottom = 3
    }

    public abstract class Stamp
    {
        public double XIndent { get; set; }
        public double YIndent { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Opacity { get; set; } = 1;
        public bool Background { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public Rotation Rotate { get; set; }

        internal abstract XSize Measure(XGraphics gfx);

        internal abstract void Draw(XGraphics gfx, XRect box);

        internal void Put(Page page)
        {
            // Background stamps throw NotSupportedException in this stub, unlike Aspose, which
            // draws them behind the existing page content.
            if (Background)
            {
                throw new NotSupportedException("Aspose.Pdf stand-in: stamps behind the page content (Background) are not supported.");
            }
            PdfBackend.EnsureFonts();
            var pageWidth = page.Sharp.Width.Point;
            var pageHeight = page.Sharp.Height.Point;
            using var gfx = XGraphics.FromPdfPage(page.Sharp, XGraphicsPdfPageOptions.Append);
            var size = Measure(gfx);
            var width = Width > 0 ? Width : size.Width;
            var height = Height > 0 ? Height : size.Height;
            var x = HorizontalAlignment switch
            {
                HorizontalAlignment.Center => (pageWidth - width) / 2,
                HorizontalAlignment.Right => pageWidth - width,
                HorizontalAlignment.Left => 0,
                _ => XIndent
            };
            var y = VerticalAlignment switch
            {
                VerticalAlignment.Center => (pageHeight - height) / 2,
                VerticalAlignment.Top => pageHeight - height,
                VerticalAlignment.Bottom => 0,
                _ => YIndent
            };
            // PDFsharp measures from the top-left corner; the stamp box's lower-left corner is (x, y).
            var box = new XRect(x, pageHeight - y - height, width, height);
            var angle = Rotate switch
            {
                Rotation.on90 => 90,
                Rotation.on180 => 180,
                Rotation.on270 => 270,
                _ => 0
            };
            var state = gfx.Save();
            if (angle != 0)
            {
                // Aspose turns the stamp counter-clockwise about its lower-left corner.
                gfx.RotateAtTransform(-angle, new XPoint(box.Left, box.Bottom));
            }
            Draw(gfx, box);
            gfx.Restore(state);
            page.Owner.Changed();
        }
    }

    public sealed class TextStamp : Stamp
    {
        public TextStamp(string value)
        {
            Value = value;
        }

        public string Value { get; set; }

        public Text.TextState TextState { get; } = new();

        public HorizontalAlignment TextAlignment { get; set; }

        /// <summary>Scale the text to the stamp's Width and Height.</summary>
        public bool Scale { get; set; }

        /// <summary>YIndent is the text's baseline rather than the stamp box's bottom.</summary>
        public bool TreatYIndentAsBaseLine { get; set; }

        private XFont Font()
        {
            // The switch only matches single styles. A combined Bold | Italic falls to Regular in
            // this stub, unlike Aspose, where FontStyles is a flags enum and the text comes out
            // bold italic.
            var style = TextState.FontStyle switch
            {
                Text.FontStyles.Bold => XFontStyleEx.Bold,
                Text.FontStyles.Italic => XFontStyleEx.Italic,
                _ => XFontStyleEx.Regular
            };
            return new XFont(TextState.Font.FontName, TextState.FontSize, style);
        }

        internal override XSize Measure(XGraphics gfx)
        {
            var font = Font();
            var size = gfx.MeasureString(Value ?? "", font);
            return new XSize(size.Width, font.GetHeight());
        }

        internal override void Draw(XGraphics gfx, XRect box)
        {
            if (TextState.BackgroundColor != null)
            {
                gfx.DrawRectangle(new XSolidBrush(TextState.BackgroundColor.ToXColor()), box);
            }
            var color = TextState.ForegroundColor.ToXColor();
            color.A = Math.Clamp(Opacity, 0, 1) * color.A;
            var font = Font();
            var brush = new XSolidBrush(color);
            if (Scale)
            {
                var size = gfx.MeasureString(Value ?? "", font);
                if (size.Width > 0 && font.GetHeight() > 0)
                {
                    gfx.ScaleAtTransform(box.Width / size.Width, box.Height / font.GetHeight(), new XPoint(box.Left, box.Bottom));
                }
                gfx.DrawString(Value ?? "", font, brush, new XPoint(box.Left, box.Bottom), XStringFormats.BottomLeft);
                return;
            }
            if (TreatYIndentAsBaseLine)
            {
                gfx.DrawString(Value ?? "", font, brush, new XPoint(box.Left, box.Bottom), XStringFormats.BaseLineLeft);
                return;
            }
            var format = new XStringFormat
            {
                Alignment = TextAlignment switch
                {
                    HorizontalAlignment.Center => XStringAlignment.Center,
                    HorizontalAlignment.Right => XStringAlignment.Far,
                    _ => XStringAlignment.Near
                },
                LineAlignment = XLineAlignment.Far
            };
            gfx.DrawString(Value ?? "", font, brush, box, format);
        }
    }

    public sealed class ImageStamp : Stamp
    {
        private readonly byte[] _image;

        public ImageStamp(Stream image)
        {
            using var ms = new MemoryStream();
            image.CopyTo(ms);
            _image = ms.ToArray();
        }

        public ImageStamp(string fileName)
        {
            _image = File.ReadAllBytes(fileName);
        }

        internal override XSize Measure(XGraphics gfx)
        {
            using var image = PdfSharp.Drawing.XImage.FromStream(new MemoryStream(_image));
            return new XSize(image.PointWidth, image.PointHeight);
        }

        internal override void Draw(XGraphics gfx, XRect box)
        {
            // Image stamps with Opacity below 1 throw here, unlike Aspose, which draws the image
            // semi-transparent.
            if (Opacity < 1)
            {
                throw new NotSupportedException("Aspose.Pdf stand-in: image stamps with opacity below 1 are not supported.");
            }
            using var image = PdfSharp.Drawing.XImage.FromStream(new MemoryStream(_image));
            gfx.DrawImage(image, box);
        }
    }

    public sealed class MarginInfo
    {
        public MarginInfo()
        {
        }

        public MarginInfo(double left, double bottom, double right, double top)
        {
            Left = left;
            Bottom = bottom;
            Right = right;
            Top = top;
        }

        public double Left { get; set; }
        public double Right { get; set; }
        public double Top { get; set; }
        public double Bottom { get; set; }
    }

    /// <summary>The page's size (its media box) and margins; for the document, the size and margins of new pages.</summary>
    public sealed class PageInfo
    {
        private readonly Page _page;
        private double _width = 595;
        private double _height = 842;

        internal PageInfo(Page page)
        {
            _page = page;
        }

        public double Width
        {
            get => _page == null ? _width : _page.MediaBox.Width;
            set
            {
                _width = value;
                if (_page != null)
                {
                    _page.Sharp.Width = XUnit.FromPoint(value);
                    _page.Owner.Changed();
                }
            }
        }

        public double Height
        {
            get => _page == null ? _height : _page.MediaBox.Height;
            set
            {
                _height = value;
                if (_page != null)
                {
                    _page.Sharp.Height = XUnit.FromPoint(value);
                    _page.Owner.Changed();
                }
            }
        }

        public bool IsLandscape
        {
            get => Width > Height;
            set
            {
                if (value != IsLandscape)
                {
                    (Width, Height) = (Height, Width);
                }
            }
        }

        /// <summary>The margins paragraphs keep to (Aspose's defaults: 90 pt left and right, 72 pt top and bottom).</summary>
        public MarginInfo Margin { get; set; } = new(90, 72, 90, 72);
    }

    /// <summary>
    /// Only A4 and A2 exist in this stub, unlike Aspose's PageSize, which also defines sizes such
    /// as A3 and Letter.
    /// </summary>
    public static class PageSize
    {
        public static PageInfoSize A4 { get; } = new(595, 842);
        public static PageInfoSize A2 { get; } = new(1191, 1684);
    }

    public sealed class PageInfoSize
    {
        internal PageInfoSize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }
        public double Height { get; }
    }
}
