// Stand-in for Aspose.Pdf.Text: TextFragment, Position, TextState, Font and FontRepository. Fragments found
// on a page carry PdfPig's letter boxes; fonts resolve to fonts installed here.
using UglyToad.PdfPig.Content;

namespace Aspose.Pdf.Text
{
    public sealed class TextFragment : BaseParagraph
    {
        public TextFragment()
            : this(string.Empty)
        {
        }

        public TextFragment(string text)
        {
            Text = text;
            TextState = new TextState();
        }

        public string Text { get; set; }

        public Rectangle Rectangle { get; internal set; }

        public Position Position { get; set; }

        public Page Page { get; internal set; }

        public TextState TextState { get; }

        internal static TextFragment FromLetters(string text, IEnumerable<Letter> letters, Page page)
        {
            var list = letters.ToList();
            var fragment = new TextFragment(text)
            {
                Page = page,
                Rectangle = new Rectangle(
                    list.Min(l => l.GlyphRectangle.Left),
                    list.Min(l => l.GlyphRectangle.Bottom),
                    list.Max(l => l.GlyphRectangle.Right),
                    list.Max(l => l.GlyphRectangle.Top))
            };
            var first = list[0];
            fragment.Position = new Position(first.StartBaseLine.X, first.StartBaseLine.Y);
            fragment.TextState.Font = new Font(first.FontName ?? string.Empty);
            fragment.TextState.FontSize = (float)first.PointSize;
            return fragment;
        }
    }

    public sealed class Position
    {
        public Position(double xIndent, double yIndent)
        {
            XIndent = xIndent;
            YIndent = yIndent;
        }

        public double XIndent { get; set; }
        public double YIndent { get; set; }
    }

    public enum FontStyles
    {
        Regular = 0,
        Bold = 1,
        Italic = 2
    }

    public enum TextRenderingMode
    {
        FillText = 0,
        StrokeText = 1,
        FillThenStrokeText = 2,
        Invisible = 3
    }

    public sealed class Font
    {
        internal Font(string fontName)
        {
            FontName = fontName;
        }

        public string FontName { get; }

        /// <summary>The width of the text in points at the given size (measured by PDFsharp).</summary>
        public double MeasureString(string text, float fontSize)
        {
            return new TextState { Font = this, FontSize = fontSize }.MeasureString(text);
        }
    }

    public static class FontRepository
    {
        /// <summary>Any name is found: PDFsharp's resolver maps it to an installed font when the text is drawn.</summary>
        public static Font FindFont(string fontName)
        {
            // Aspose.Pdf throws FontNotFoundException for a font it cannot find.
            return new Font(fontName);
        }
    }

    public sealed class TextState : IDisposable
    {
        public Font Font { get; set; } = new Font("Arial");
        public float FontSize { get; set; } = 12;
        public FontStyles FontStyle { get; set; }
        public Color ForegroundColor { get; set; } = Color.Black;
        public Color BackgroundColor { get; set; }
        public TextRenderingMode RenderingMode { get; set; }
        public float HorizontalScaling { get; set; } = 100;

        internal PdfSharp.Drawing.XFont ToXFont()
        {
            PdfBackend.EnsureFonts();
            // A combined Bold | Italic value (3) matches neither arm here and gives a regular
            // font, while Aspose.Pdf treats FontStyles as flags and draws that value bold italic.
            var style = FontStyle switch
            {
                FontStyles.Bold => PdfSharp.Drawing.XFontStyleEx.Bold,
                FontStyles.Italic => PdfSharp.Drawing.XFontStyleEx.Italic,
                _ => PdfSharp.Drawing.XFontStyleEx.Regular
            };
            return new PdfSharp.Drawing.XFont(Font.FontName, FontSize, style);
        }

        /// <summary>The width of the text in points, in this font and size (measured by PDFsharp).</summary>
        public double MeasureString(string text)
        {
            var font = ToXFont();
            return PdfSharp.Drawing.XGraphics.CreateMeasureContext(new PdfSharp.Drawing.XSize(2000, 2000), PdfSharp.Drawing.XGraphicsUnit.Point, PdfSharp.Drawing.XPageDirection.Downwards)
                .MeasureString(text, font).Width;
        }

        public void Dispose()
        {
        }
    }
}
