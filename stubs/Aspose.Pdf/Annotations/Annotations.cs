// Stand-in for Aspose.Pdf.Annotations: the annotations of a page, read and written as PDFsharp annotation
// dictionaries (Link, FileAttachment, Widget, Square, Redact; others as plain annotations). A redaction is applied
// by rebuilding the page from its rendering (PDFtoImage, SkiaSharp, PdfPig, PDFsharp).
using System.Collections;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using SkiaSharp;
using SharpAnnotation = PdfSharp.Pdf.Annotations.PdfAnnotation;

namespace Aspose.Pdf.Annotations
{
    public sealed class AnnotationCollection : IEnumerable<Annotation>
    {
        private readonly Page _page;

        internal AnnotationCollection(Page page)
        {
            _page = page;
        }

        public int Count => _page.Sharp.Annotations.Count;

        /// <summary>Annotations are numbered from 1, as in Aspose.</summary>
        public Annotation this[int index] => Annotation.Wrap(_page, _page.Sharp.Annotations[index - 1]);

        public void Add(Annotation annotation)
        {
            _page.Sharp.Annotations.Add(annotation.Sharp);
            _page.Owner.Changed();
        }

        public void Delete(Annotation annotation)
        {
            var target = _page.Sharp.Annotations.Cast<SharpAnnotation>()
                .FirstOrDefault(a => ReferenceEquals(a, annotation.Sharp) || (a.Reference != null && a.Reference == annotation.Sharp.Reference));
            if (target != null)
            {
                _page.Sharp.Annotations.Remove(target);
                _page.Owner.Changed();
            }
        }

        public void Delete(int index)
        {
            _page.Sharp.Annotations.Remove(_page.Sharp.Annotations[index - 1]);
            _page.Owner.Changed();
        }

        public void Remove(Annotation annotation) => Delete(annotation);

        public void Clear()
        {
            _page.Sharp.Annotations.Clear();
            _page.Owner.Changed();
        }

        public IEnumerator<Annotation> GetEnumerator()
        {
            for (var i = 1; i <= Count; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Annotation
    {
        internal Annotation(Page page, SharpAnnotation sharp)
        {
            Page = page;
            Sharp = sharp;
        }

        internal Annotation(Page page, string subtype, Rectangle rect)
            : this(page, new DictionaryAnnotation(page.Owner.Sharp))
        {
            Sharp.Elements.SetName("/Subtype", subtype);
            Sharp.Elements["/Rect"] = new PdfRectangle(new PdfSharp.Drawing.XPoint(rect.LLX, rect.LLY), new PdfSharp.Drawing.XPoint(rect.URX, rect.URY));
            Sharp.Elements.SetInteger("/F", 4);
        }

        internal Annotation(PdfDictionary field)
        {
            Field = field;
        }

        internal SharpAnnotation Sharp { get; }

        /// <summary>The form field dictionary, for fields read from the AcroForm.</summary>
        internal PdfDictionary Field { get; }

        public Page Page { get; }

        public Rectangle Rect => Sharp.Elements.GetRectangle("/Rect") is { } r ? Rectangle.From(r) : null;

        public string Contents
        {
            get => Sharp.Elements.GetString("/Contents");
            set => Sharp.Elements.SetString("/Contents", value ?? "");
        }

        public Color Color
        {
            // Reading gives null in this stub, unlike Aspose, which returns the colour set on the
            // annotation; the Border, InteriorColor, FillColor and BorderColor getters likewise
            // give null here.
            get => null;
            set => Sharp.Elements["/C"] = ColorArray(value);
        }

        public double Opacity
        {
            get => Sharp.Elements.ContainsKey("/CA") ? Sharp.Elements.GetReal("/CA") : 1;
            set => Sharp.Elements.SetReal("/CA", value);
        }

        /// <summary>Aspose's drawing order among annotations; a PDF keeps the order of /Annots, so it is only kept here.</summary>
        public int ZIndex { get; set; }

        public Border Border
        {
            get => null;
            set
            {
                var bs = new PdfDictionary();
                bs.Elements.SetReal("/W", value.Width);
                Sharp.Elements["/BS"] = bs;
            }
        }

        /// <summary>
        /// Draws the annotation's normal appearance (/AP /N, or its /AS state) into the page content,
        /// fitted to /Rect as a PDF viewer does, and removes the annotation. A hidden annotation or
        /// one without an appearance is only removed.
        /// </summary>
        public void Flatten()
        {
            var page = Page.Sharp;
            var normal = Sharp.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N");
            if (normal != null && normal.Stream == null && Sharp.Elements.GetName("/AS") is { Length: > 0 } state)
            {
                normal = normal.Elements.GetDictionary(state);
            }
            var hidden = (Sharp.Elements.GetInteger("/F") & 0x22) != 0;
            var rect = Sharp.Elements.GetRectangle("/Rect");
            if (normal?.Stream != null && normal.Reference != null && !hidden && rect.Width > 0 && rect.Height > 0)
            {
                // The form's bounding box, moved by its /Matrix, is fitted onto /Rect (PDF 32000 12.5.5).
                var box = normal.Elements.GetRectangle("/BBox");
                var m = normal.Elements.GetArray("/Matrix") is { Elements.Count: 6 } array
                    ? Enumerable.Range(0, 6).Select(i => array.Elements.GetReal(i)).ToArray()
                    : new double[] { 1, 0, 0, 1, 0, 0 };
                var xs = new List<double>();
                var ys = new List<double>();
                foreach (var (x, y) in new[] { (box.X1, box.Y1), (box.X2, box.Y1), (box.X1, box.Y2), (box.X2, box.Y2) })
                {
                    xs.Add(m[0] * x + m[2] * y + m[4]);
                    ys.Add(m[1] * x + m[3] * y + m[5]);
                }
                var width = xs.Max() - xs.Min();
                var height = ys.Max() - ys.Min();
                var sx = width > 0 ? rect.Width / width : 1;
                var sy = height > 0 ? rect.Height / height : 1;
                var tx = rect.X1 - xs.Min() * sx;
                var ty = rect.Y1 - ys.Min() * sy;

                var xobjects = page.Resources.Elements.GetDictionary("/XObject");
                if (xobjects == null)
                {
                    xobjects = new PdfDictionary(Page.Owner.Sharp);
                    page.Resources.Elements["/XObject"] = xobjects;
                }
                var name = "/FlatAnnot1";
                for (var k = 2; xobjects.Elements.ContainsKey(name); k++)
                {
                    name = "/FlatAnnot" + k;
                }
                xobjects.Elements[name] = normal.Reference;

                // The page's own content is closed in q/Q, so a transformation it leaves open does not move the appearance.
                var c = System.Globalization.CultureInfo.InvariantCulture;
                page.Contents.PrependContent().CreateStream(System.Text.Encoding.ASCII.GetBytes("q\n"));
                page.Contents.AppendContent().CreateStream(System.Text.Encoding.ASCII.GetBytes(
                    string.Format(c, "Q\nq {0:0.#####} 0 0 {1:0.#####} {2:0.#####} {3:0.#####} cm {4} Do Q\n", sx, sy, tx, ty, name)));
            }
            page.Annotations.Remove(Sharp);
            Page.Owner.Changed();
        }

        internal PdfArray ColorArray(Color color)
        {
            var array = new PdfArray(Page.Owner.Sharp);
            if (color != null && color.A > 0)
            {
                var x = color.ToXColor();
                array.Elements.Add(new PdfReal(x.R / 255.0));
                array.Elements.Add(new PdfReal(x.G / 255.0));
                array.Elements.Add(new PdfReal(x.B / 255.0));
            }
            return array;
        }

        internal static Annotation Wrap(Page page, SharpAnnotation sharp)
        {
            // Subtypes other than these five, text notes and highlights among them, come back as a
            // plain MarkupAnnotation, unlike Aspose, which gives each its own class, such as
            // TextAnnotation or HighlightAnnotation.
            return sharp.Elements.GetName("/Subtype") switch
            {
                "/Link" => new LinkAnnotation(page, sharp),
                "/FileAttachment" => new FileAttachmentAnnotation(page, sharp),
                "/Widget" => new WidgetAnnotation(page, sharp),
                "/Square" => new SquareAnnotation(page, sharp),
                "/Redact" => new RedactionAnnotation(page, sharp),
                _ => new MarkupAnnotation(page, sharp)
            };
        }

        private sealed class DictionaryAnnotation : SharpAnnotation
        {
            public DictionaryAnnotation(PdfDocument document)
                : base(document)
            {
            }
        }
    }

    /// <summary>Any other kind of annotation (text notes, highlights, stamps ...).</summary>
    public class MarkupAnnotation : Annotation
    {
        internal MarkupAnnotation(Page page, SharpAnnotation sharp)
            : base(page, sharp)
        {
        }
    }

    public sealed class LinkAnnotation : Annotation
    {
        internal LinkAnnotation(Page page, SharpAnnotation sharp)
            : base(page, sharp)
        {
        }
    }

    public class WidgetAnnotation : Annotation
    {
        internal WidgetAnnotation(Page page, SharpAnnotation sharp)
            : base(page, sharp)
        {
        }

        internal WidgetAnnotation(PdfDictionary field)
            : base(field)
        {
        }
    }

    public sealed class FileAttachmentAnnotation : Annotation
    {
        internal FileAttachmentAnnotation(Page page, SharpAnnotation sharp)
            : base(page, sharp)
        {
        }

        public FileSpecification File => Sharp.Elements.GetDictionary("/FS") is { } fs ? new FileSpecification(fs) : null;
    }

    public sealed class SquareAnnotation : Annotation
    {
        internal SquareAnnotation(Page page, SharpAnnotation sharp)
            : base(page, sharp)
        {
        }

        public SquareAnnotation(Page page, Rectangle rect)
            : base(page, "/Square", rect)
        {
        }

        public Color InteriorColor
        {
            get => null;
            set => Sharp.Elements["/IC"] = ColorArray(value);
        }

        /// <summary>
        /// Draws the square into the page content as a viewer shows one without an appearance stream: its
        /// rectangle filled in the interior colour and outlined in the colour at the border width; with
        /// opacity 0 it is not seen. The annotation is removed.
        /// </summary>
        internal void DrawIntoPage()
        {
            var rect = Sharp.Elements.GetRectangle("/Rect");
            var c = System.Globalization.CultureInfo.InvariantCulture;
            var ops = new System.Text.StringBuilder();
            if (Opacity > 0)
            {
                var box = string.Format(c, "{0:0.###} {1:0.###} {2:0.###} {3:0.###} re", rect.X1, rect.Y1, rect.Width, rect.Height);
                if (Sharp.Elements.GetArray("/IC") is { Elements.Count: 3 } ic)
                {
                    ops.AppendFormat(c, "{0:0.###} {1:0.###} {2:0.###} rg {3} f\n", ic.Elements.GetReal(0), ic.Elements.GetReal(1), ic.Elements.GetReal(2), box);
                }
                var border = Sharp.Elements.GetDictionary("/BS")?.Elements.GetReal("/W") ?? 1;
                if (Sharp.Elements.GetArray("/C") is { Elements.Count: 3 } stroke && border > 0)
                {
                    ops.AppendFormat(c, "{0:0.###} {1:0.###} {2:0.###} RG {3:0.###} w {4} S\n", stroke.Elements.GetReal(0), stroke.Elements.GetReal(1), stroke.Elements.GetReal(2), border, box);
                }
            }
            if (ops.Length > 0)
            {
                var page = Page.Sharp;
                page.Contents.PrependContent().CreateStream(System.Text.Encoding.ASCII.GetBytes("q\n"));
                page.Contents.AppendContent().CreateStream(System.Text.Encoding.ASCII.GetBytes("Q\nq\n" + ops + "Q\n"));
            }
            Page.Sharp.Annotations.Remove(Sharp);
            Page.Owner.Changed();
        }
    }

    public sealed class RedactionAnnotation : Annotation
    {
        internal RedactionAnnotation(Page page, SharpAnnotation sharp)
            : base(page, sharp)
        {
        }

        public RedactionAnnotation(Page page, Rectangle rect)
            : base(page, "/Redact", rect)
        {
        }

        public Color FillColor
        {
            get => null;
            set => Sharp.Elements["/IC"] = ColorArray(value);
        }

        public Color BorderColor
        {
            get => null;
            set => Sharp.Elements["/OC"] = ColorArray(value);
        }

        /// <summary>
        /// TextAlignment is only stored, and Redact draws no overlay text, unlike Aspose, whose
        /// redaction can print OverlayText aligned by this property.
        /// </summary>
        public HorizontalAlignment TextAlignment { get; set; }

        /// <summary>
        /// Removes what lies under the rectangle by rebuilding the page: the page is rendered without annotations
        /// (PDFtoImage), the rectangle is painted in the fill colour (black without one), and the picture replaces
        /// the page content and resources (PDFsharp). The words outside the rectangle (PdfPig) are laid over it
        /// again as invisible text, so the rest of the page stays searchable. The annotation itself goes.
        /// </summary>
        public void Redact()
        {
            // The whole page becomes one 200 dpi picture plus invisible text, so vector drawing,
            // images and visible glyphs outside the rectangle also turn into pixels, unlike
            // Aspose, which removes only the content under the rectangle and keeps the rest as it
            // was.
            var rect = Rect;
            var fill = Sharp.Elements.GetArray("/IC") is { Elements.Count: 3 } ic
                ? new SKColor((byte)(ic.Elements.GetReal(0) * 255), (byte)(ic.Elements.GetReal(1) * 255), (byte)(ic.Elements.GetReal(2) * 255))
                : SKColors.Black;
            var page = Page;
            page.Sharp.Annotations.Remove(Sharp);
            page.Owner.Changed();
            var bytes = page.Owner.GetBytes();
            var sharp = page.Sharp;
            var box = sharp.MediaBox;
            double width = box.Width, height = box.Height;

            List<UglyToad.PdfPig.Content.Word> kept;
            using (var pig = UglyToad.PdfPig.PdfDocument.Open(bytes))
            {
                kept = pig.GetPage(page.Number).GetWords()
                    .Where(w => w.BoundingBox.Right <= rect.LLX || w.BoundingBox.Left >= rect.URX || w.BoundingBox.Top <= rect.LLY || w.BoundingBox.Bottom >= rect.URY)
                    .ToList();
            }

            using var picture = new MemoryStream();
            using (var bitmap = PDFtoImage.Conversion.ToImage(bytes, page.Index, null,
                       new PDFtoImage.RenderOptions(Dpi: 200, WithAnnotations: false, BackgroundColor: SKColors.White)))
            {
                var sx = bitmap.Width / width;
                var sy = bitmap.Height / height;
                using (var canvas = new SKCanvas(bitmap))
                using (var paint = new SKPaint { Color = fill, Style = SKPaintStyle.Fill })
                {
                    canvas.DrawRect(SKRect.Create((float)((rect.LLX - box.X1) * sx), (float)((box.Y2 - rect.URY) * sy),
                        (float)(rect.Width * sx), (float)(rect.Height * sy)), paint);
                }
                PdfBackend.Encode(bitmap, SKEncodedImageFormat.Png, 100, picture);
            }
            picture.Position = 0;

            // The old content and what it drew from (images, fonts) go, so nothing under the rectangle stays in the file.
            sharp.Contents.Elements.Clear();
            sharp.Resources.Elements.Remove("/XObject");
            sharp.Resources.Elements.Remove("/Font");
            using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(sharp, PdfSharp.Drawing.XGraphicsPdfPageOptions.Replace))
            using (var image = PdfSharp.Drawing.XImage.FromStream(picture))
            {
                gfx.DrawImage(image, 0, 0, width, height);
                var invisible = new PdfSharp.Drawing.XSolidBrush(PdfSharp.Drawing.XColor.FromArgb(0, 0, 0, 0));
                foreach (var word in kept)
                {
                    var first = word.Letters[0];
                    var size = first.PointSize > 0 ? first.PointSize : Math.Max(1, word.BoundingBox.Height);
                    gfx.DrawString(word.Text, new PdfSharp.Drawing.XFont("Arial", size), invisible,
                        first.StartBaseLine.X - box.X1, box.Y2 - first.StartBaseLine.Y);
                }
            }
            page.Owner.Changed();
        }
    }

    public sealed class Border
    {
        /// <summary>
        /// The parent argument is ignored and only Width exists here, unlike Aspose's Border, which
        /// also has Style and Dash; assigning Annotation.Border copies the width into /BS once, so
        /// later changes to this object do not reach the annotation.
        /// </summary>
        public Border(Annotation parent)
        {
        }

        public int Width { get; set; } = 1;
    }
}
