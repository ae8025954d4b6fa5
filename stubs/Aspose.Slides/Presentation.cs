// Stand-in for Aspose.Slides: Presentation over DocumentFormat.OpenXml (PresentationML, .pptx/.pptm). Slides, shapes,
// text (paragraphs/portions), hyperlinks, OLE object frames, macros and document properties are read and edited in the
// package; Save writes .pptx, other formats go through LibreOffice headless. Legacy .ppt/.odp input is first converted
// to .pptx by LibreOffice where installed, else NotSupportedException.
using AsposeStandIn;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Aspose.Slides
{
    public class Presentation : IDisposable
    {
        private readonly MemoryStream _stream;
        private readonly PresentationDocument _package;

        public Presentation()
        {
            _stream = new MemoryStream();
            _package = PresentationDocument.Create(_stream, PresentationDocumentType.Presentation);
            var part = _package.AddPresentationPart();
            part.Presentation = new P.Presentation(new P.SlideIdList());
        }

        public Presentation(string fileName)
        {
            _stream = OfficeFiles.ReadCopy(fileName);
            if (!OfficeFiles.IsZip(_stream))
            {
                SourceFormat = SourceFormat.Ppt;
                var tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pptx");
                try
                {
                    OfficeFiles.Convert("Aspose.Slides", fileName, tmp, ".pptx");
                    _stream = OfficeFiles.ReadCopy(tmp);
                }
                finally
                {
                    File.Delete(tmp);
                }
            }
            _package = PresentationDocument.Open(_stream, true);
        }

        public ISlideCollection Slides
        {
            get
            {
                var part = _package.PresentationPart;
                var ids = part.Presentation.SlideIdList?.Elements<P.SlideId>() ?? Enumerable.Empty<P.SlideId>();
                var list = ids.Select((id, i) => (ISlide)new Slide((SlidePart)part.GetPartById(id.RelationshipId), i + 1)).ToList();
                return new SlideCollection(list);
            }
        }

        /// <summary>The format the file was read in: Ppt for a legacy (non-zip) file, else Pptx.</summary>
        public SourceFormat SourceFormat { get; } = SourceFormat.Pptx;

        public IDocumentProperties DocumentProperties => new DocumentProperties(new OfficeProperties(_package));

        /// <summary>The macro project, or null. Only setting null is supported: it removes the macros.</summary>
        public object VbaProject
        {
            get => _package.PresentationPart.VbaProjectPart;
            set
            {
                if (value != null)
                {
                    throw new NotSupportedException("Aspose.Slides stand-in: setting a VBA project is not supported.");
                }
                var vba = _package.PresentationPart.VbaProjectPart;
                if (vba != null)
                {
                    _package.PresentationPart.DeletePart(vba);
                }
            }
        }

        /// <summary>
        /// The options are dropped here, while Aspose.Slides applies them to the file it writes.
        /// </summary>
        public void Save(string fileName, Aspose.Slides.Export.SaveFormat format, Aspose.Slides.Export.ISaveOptions options) => Save(fileName, format);

        public void Save(string fileName, Aspose.Slides.Export.SaveFormat format)
        {
            if (format == Aspose.Slides.Export.SaveFormat.Pptx && _package.PresentationPart.VbaProjectPart == null && _package.DocumentType == PresentationDocumentType.MacroEnabledPresentation)
            {
                _package.ChangeDocumentType(PresentationDocumentType.Presentation);
            }
            _package.Save();
            if (format == Aspose.Slides.Export.SaveFormat.Pptx || format == Aspose.Slides.Export.SaveFormat.Pptm)
            {
                File.WriteAllBytes(fileName, _stream.ToArray());
                return;
            }
            var tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pptx");
            try
            {
                File.WriteAllBytes(tmp, _stream.ToArray());
                OfficeFiles.Convert("Aspose.Slides", tmp, fileName, "." + format.ToString().ToLowerInvariant());
            }
            finally
            {
                File.Delete(tmp);
            }
        }

        public void Dispose()
        {
            _package.Dispose();
            _stream.Dispose();
        }
    }

    public interface ISlideCollection : IEnumerable<ISlide>
    {
        int Count { get; }

        ISlide this[int index] { get; }
    }

    internal sealed class SlideCollection : ISlideCollection
    {
        private readonly List<ISlide> _slides;

        internal SlideCollection(List<ISlide> slides)
        {
            _slides = slides;
        }

        public int Count => _slides.Count;

        public ISlide this[int index] => _slides[index];

        public IEnumerator<ISlide> GetEnumerator() => _slides.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IBaseSlide
    {
    }

    public interface ISlide : IBaseSlide
    {
        int SlideNumber { get; }

        IShapeCollection Shapes { get; }
    }

    public class Slide : ISlide
    {
        internal Slide(SlidePart part, int number)
        {
            Part = part;
            SlideNumber = number;
        }

        internal SlidePart Part { get; }

        public int SlideNumber { get; }

        public IShapeCollection Shapes
        {
            get
            {
                var tree = Part.Slide.CommonSlideData?.ShapeTree;
                var shapes = new List<IShape>();
                if (tree != null)
                {
                    foreach (var e in tree.Elements())
                    {
                        switch (e)
                        {
                            case P.Shape sp:
                                shapes.Add(new AutoShape(this, sp));
                                break;
                            case P.GraphicFrame gf when gf.Descendants<P.OleObject>().Any():
                                shapes.Add(new OleObjectFrame(this, gf));
                                break;
                            // Tables, charts, pictures, groups and connectors all come back as a
                            // plain Shape here, and any other kind of element is skipped.
                            // Aspose.Slides returns typed shapes for these, such as Table, Chart,
                            // PictureFrame, GroupShape and Connector.
                            case P.GraphicFrame or P.Picture or P.GroupShape or P.ConnectionShape:
                                shapes.Add(new Shape(this, e));
                                break;
                        }
                    }
                }
                return new ShapeCollection(shapes);
            }
        }
    }

    public interface IShapeCollection : IEnumerable<IShape>
    {
        int Count { get; }

        IShape this[int index] { get; }

        void Remove(IShape shape);
    }

    internal sealed class ShapeCollection : IShapeCollection
    {
        private readonly List<IShape> _shapes;

        internal ShapeCollection(List<IShape> shapes)
        {
            _shapes = shapes;
        }

        public int Count => _shapes.Count;

        public IShape this[int index] => _shapes[index];

        public void Remove(IShape shape)
        {
            ((Shape)shape).Element.Remove();
            _shapes.Remove(shape);
        }

        public IEnumerator<IShape> GetEnumerator() => _shapes.ToList().GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IShape
    {
        string Name { get; }
    }

    public class Shape : IShape
    {
        internal Shape(Slide slide, OpenXmlElement element)
        {
            Slide = slide;
            Element = element;
        }

        internal Slide Slide { get; }

        internal OpenXmlElement Element { get; }

        public string Name => Element.Descendants<P.NonVisualDrawingProperties>().FirstOrDefault()?.Name?.Value ?? string.Empty;
    }

    public class AutoShape : Shape
    {
        internal AutoShape(Slide slide, P.Shape shape) : base(slide, shape)
        {
        }

        public ITextFrame TextFrame => ((P.Shape)Element).TextBody == null ? null : new TextFrame(Slide, ((P.Shape)Element).TextBody);
    }

    public class OleObjectFrame : Shape
    {
        internal OleObjectFrame(Slide slide, P.GraphicFrame frame) : base(slide, frame)
        {
        }

        public IOleEmbeddedDataInfo EmbeddedData
        {
            get
            {
                var ole = Element.Descendants<P.OleObject>().First();
                if (ole.Id?.Value == null || !Slide.Part.TryGetPartById(ole.Id.Value, out var part))
                {
                    return null;
                }
                using var s = part.GetStream(FileMode.Open, FileAccess.Read);
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                var ext = AsposeStandIn.EmbeddedParts.Extension(part, ole.ProgId?.Value);
                return new OleEmbeddedDataInfo(ms.ToArray(), ext);
            }
        }
    }

    public interface IOleEmbeddedDataInfo
    {
        byte[] EmbeddedFileData { get; }

        string EmbeddedFileExtension { get; }
    }

    internal sealed class OleEmbeddedDataInfo : IOleEmbeddedDataInfo
    {
        internal OleEmbeddedDataInfo(byte[] data, string extension)
        {
            EmbeddedFileData = data;
            EmbeddedFileExtension = extension;
        }

        public byte[] EmbeddedFileData { get; }

        public string EmbeddedFileExtension { get; }
    }

    public interface ITextFrame
    {
        IParagraphCollection Paragraphs { get; }
    }

    public class TextFrame : ITextFrame
    {
        private readonly Slide _slide;
        private readonly OpenXmlElement _body;

        internal TextFrame(Slide slide, OpenXmlElement body)
        {
            _slide = slide;
            _body = body;
        }

        public IParagraphCollection Paragraphs => new ParagraphCollection(_body.Elements<A.Paragraph>().Select(p => (IParagraph)new Paragraph(_slide, p)).ToList());
    }

    public interface IParagraphCollection : IEnumerable<IParagraph>
    {
        int Count { get; }
    }

    internal sealed class ParagraphCollection : List<IParagraph>, IParagraphCollection
    {
        internal ParagraphCollection(List<IParagraph> items) : base(items)
        {
        }
    }

    public interface IParagraph
    {
        IPortionCollection Portions { get; }

        string Text { get; }
    }

    public class Paragraph : IParagraph
    {
        private readonly Slide _slide;
        private readonly A.Paragraph _paragraph;

        internal Paragraph(Slide slide, A.Paragraph paragraph)
        {
            _slide = slide;
            _paragraph = paragraph;
        }

        /// <summary>
        /// Only a:r runs become portions here, so text in fields (a:fld) is in Text but has no
        /// portion. Aspose.Slides also lists fields as portions.
        /// </summary>
        public IPortionCollection Portions => new PortionCollection(_paragraph.Elements<A.Run>().Select(r => (IPortion)new Portion(_slide, r)).ToList());

        public string Text => string.Concat(_paragraph.Descendants<A.Text>().Select(t => t.Text));
    }

    public interface IPortionCollection : IEnumerable<IPortion>
    {
        int Count { get; }
    }

    internal sealed class PortionCollection : List<IPortion>, IPortionCollection
    {
        internal PortionCollection(List<IPortion> items) : base(items)
        {
        }
    }

    public interface IPortion
    {
        string Text { get; }

        IPortionFormat PortionFormat { get; }
    }

    public class Portion : IPortion
    {
        private readonly Slide _slide;
        private readonly A.Run _run;

        internal Portion(Slide slide, A.Run run)
        {
            _slide = slide;
            _run = run;
        }

        public string Text => _run.Text?.Text ?? string.Empty;

        public IPortionFormat PortionFormat => new PortionFormat(_slide, _run);
    }

    public interface IPortionFormat
    {
        IHyperlink HyperlinkClick { get; set; }
    }

    internal sealed class PortionFormat : IPortionFormat
    {
        private readonly Slide _slide;
        private readonly A.Run _run;

        internal PortionFormat(Slide slide, A.Run run)
        {
            _slide = slide;
            _run = run;
        }

        public IHyperlink HyperlinkClick
        {
            get
            {
                var link = _run.RunProperties?.GetFirstChild<A.HyperlinkOnClick>();
                if (link == null)
                {
                    return null;
                }
                var url = link.Id?.Value == null ? null : _slide.Part.HyperlinkRelationships.FirstOrDefault(r => r.Id == link.Id.Value)?.Uri?.OriginalString;
                return new Hyperlink(url);
            }
            set
            {
                if (value != null)
                {
                    throw new NotSupportedException("Aspose.Slides stand-in: only removing a hyperlink (null) is supported.");
                }
                _run.RunProperties?.GetFirstChild<A.HyperlinkOnClick>()?.Remove();
            }
        }
    }

    public interface IHyperlink
    {
        string ExternalUrl { get; }
    }

    public class Hyperlink : IHyperlink
    {
        internal Hyperlink(string externalUrl)
        {
            ExternalUrl = externalUrl;
        }

        public string ExternalUrl { get; }
    }

    public interface IDocumentProperties
    {
        string Title { get; set; }
        string Subject { get; set; }
        string Author { get; set; }
        string Keywords { get; set; }
        string Comments { get; set; }
        string Category { get; set; }
        string Company { get; set; }
        string Manager { get; set; }
        string LastSavedBy { get; set; }
        DateTime CreatedTime { get; set; }
        DateTime LastSavedTime { get; set; }
        int CountOfCustomProperties { get; }

        object this[string name] { get; set; }

        string GetCustomPropertyName(int index);

        void GetCustomPropertyValue(string name, out string value);

        bool RemoveCustomProperty(string name);

        void ClearCustomProperties();
    }

    internal sealed class DocumentProperties : IDocumentProperties
    {
        private readonly OfficeProperties _p;

        internal DocumentProperties(OfficeProperties p)
        {
            _p = p;
        }

        public string Title { get => _p.Title; set => _p.Title = value; }
        public string Subject { get => _p.Subject; set => _p.Subject = value; }
        public string Author { get => _p.Author; set => _p.Author = value; }
        public string Keywords { get => _p.Keywords; set => _p.Keywords = value; }
        public string Comments { get => _p.Comments; set => _p.Comments = value; }
        public string Category { get => _p.Category; set => _p.Category = value; }
        public string Company { get => _p.Company; set => _p.Company = value; }
        public string Manager { get => _p.Manager; set => _p.Manager = value; }
        public string LastSavedBy { get => _p.LastSavedBy; set => _p.LastSavedBy = value; }
        public DateTime CreatedTime { get => _p.CreatedTime; set => _p.CreatedTime = value; }
        public DateTime LastSavedTime { get => _p.LastSavedTime; set => _p.LastSavedTime = value; }
        public int CountOfCustomProperties => _p.CustomProperties.Count;

        public object this[string name]
        {
            get => _p.CustomProperties.FirstOrDefault(kv => kv.Key == name).Value;
            set => _p.SetCustom(name, value);
        }

        public string GetCustomPropertyName(int index) => _p.CustomProperties[index].Key;

        public void GetCustomPropertyValue(string name, out string value) => value = this[name]?.ToString();

        public bool RemoveCustomProperty(string name)
        {
            var had = _p.CustomProperties.Any(kv => kv.Key == name);
            _p.RemoveCustom(name);
            return had;
        }

        public void ClearCustomProperties() => _p.ClearCustom();
    }

    public enum SourceFormat
    {
        Ppt,
        Pptx
    }
}

namespace Aspose.Slides.Export
{
    public interface ISaveOptions
    {
    }

    public enum PdfTextCompression
    {
        None,
        Flate
    }

    public enum PdfCompliance
    {
        Pdf15,
        Pdf16,
        Pdf17,
        PdfA1b,
        PdfA1a,
        PdfA2b,
        PdfA2a,
        PdfA3b,
        PdfA3a,
        PdfUa,
        PdfA2u
    }

    /// <summary>PDF options; the PDF itself is written by LibreOffice, which takes none of them.</summary>
    public class PdfOptions : ISaveOptions
    {
        public byte JpegQuality { get; set; } = 100;
        public bool SaveMetafilesAsPng { get; set; } = true;
        public PdfTextCompression TextCompression { get; set; } = PdfTextCompression.Flate;
        public PdfCompliance Compliance { get; set; } = PdfCompliance.Pdf17;
    }

    public enum SaveFormat
    {
        Ppt = 0,
        Pdf = 1,
        Pptx = 3,
        Pptm = 4,
        Odp = 6,
        Html = 13
    }
}

namespace Aspose.Slides.Util
{
    public static class SlideUtil
    {
        public static ITextFrame[] GetAllTextBoxes(IBaseSlide slide)
        {
            var s = (Slide)slide;
            return s.Part.Slide.Descendants<P.TextBody>().Select(b => (ITextFrame)new TextFrame(s, b)).ToArray();
        }
    }
}

namespace Aspose.Slides.Charts
{
    // Stand-in: the project imports this namespace but takes no type from it; the marker makes the namespace exist.
    internal static class NamespaceMarker
    {
    }
}
