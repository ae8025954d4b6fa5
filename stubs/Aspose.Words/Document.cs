// Stand-in for Aspose.Words: Document over DocumentFormat.OpenXml (WordprocessingML, .docx/.docm/.dotx). Properties, plain
// text and embedded OLE objects are read from the package; saving writes the (edited) package to .docx, other formats go
// through LibreOffice headless. Legacy .doc/.rtf/.odt input is first converted to .docx by LibreOffice where installed,
// else NotSupportedException.
using AsposeStandIn;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    public enum SaveFormat
    {
        Unknown = 0,
        Doc = 10,
        Dot = 11,
        Docx = 20,
        Docm = 21,
        Dotx = 22,
        Dotm = 23,
        Rtf = 30,
        Odt = 60,
        Html = 50,
        Pdf = 40,
        Text = 70
    }

    public enum NodeType
    {
        Any = 0,
        Document = 1,
        Section = 2,
        Body = 3,
        Table = 5,
        Paragraph = 8,
        Shape = 18
    }

    public abstract class Node
    {
    }

    public class NodeCollection : IEnumerable<Node>
    {
        private readonly List<Node> _nodes;

        internal NodeCollection(List<Node> nodes)
        {
            _nodes = nodes;
        }

        public int Count => _nodes.Count;

        public Node this[int index] => _nodes[index];

        public IEnumerator<Node> GetEnumerator() => _nodes.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Document : Node, IDisposable, IEnumerable<Node>
    {
        private readonly MemoryStream _stream;
        private readonly WordprocessingDocument _package;
        private readonly string _fileName;

        public Document(string fileName)
        {
            _fileName = fileName;
            _stream = OfficeFiles.ReadCopy(fileName);
            if (Path.GetExtension(fileName).Equals(".txt", StringComparison.OrdinalIgnoreCase))
            {
                _stream = FromText(File.ReadAllText(fileName));
            }
            else if (!OfficeFiles.IsZip(_stream))
            {
                _stream = ConvertToDocx(fileName);
            }
            _package = WordprocessingDocument.Open(_stream, true);
        }

        public Document(Stream stream, Aspose.Words.Loading.LoadOptions loadOptions)
        {
            var ext = loadOptions?.LoadFormat switch
            {
                LoadFormat.Mhtml => ".mht",
                LoadFormat.Html => ".html",
                LoadFormat.Rtf => ".rtf",
                LoadFormat.Doc => ".doc",
                LoadFormat.Odt => ".odt",
                LoadFormat.Text => ".txt",
                _ => ".docx"
            };
            var copy = OfficeFiles.ReadCopy(stream);
            if (ext == ".mht")
            {
                _stream = FromMhtml(copy);
            }
            else if (ext == ".txt")
            {
                _stream = FromText(new StreamReader(copy).ReadToEnd());
            }
            else if (ext == ".docx" && OfficeFiles.IsZip(copy))
            {
                _stream = copy;
            }
            else
            {
                var tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
                try
                {
                    File.WriteAllBytes(tmp, copy.ToArray());
                    _stream = ConvertToDocx(tmp);
                }
                finally
                {
                    File.Delete(tmp);
                }
            }
            _package = WordprocessingDocument.Open(_stream, true);
        }

        /// <summary>
        /// MHTML: the HTML part and its related parts (images) are written to a folder, cid: and Content-Location
        /// references pointing to the files, and LibreOffice turns the HTML into .docx.
        /// </summary>
        private static MemoryStream FromMhtml(MemoryStream mhtml)
        {
            var message = MimeKit.MimeMessage.Load(mhtml);
            var work = Path.Combine(Path.GetTempPath(), "aspose-words-mht-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                var html = message.HtmlBody ?? "<html><body><pre>" + System.Net.WebUtility.HtmlEncode(message.TextBody ?? string.Empty) + "</pre></body></html>";
                var n = 0;
                foreach (var part in message.BodyParts.OfType<MimeKit.MimePart>().Where(p => p is not MimeKit.TextPart))
                {
                    var name = "res" + (++n) + Path.GetExtension(part.FileName ?? part.ContentLocation?.ToString() ?? string.Empty);
                    using (var fs = File.Create(Path.Combine(work, name)))
                    {
                        part.Content?.DecodeTo(fs);
                    }
                    if (!string.IsNullOrEmpty(part.ContentId))
                    {
                        html = html.Replace("cid:" + part.ContentId, name);
                    }
                    if (part.ContentLocation != null)
                    {
                        html = html.Replace(part.ContentLocation.ToString(), name);
                    }
                }
                var htmlFile = Path.Combine(work, "body.html");
                File.WriteAllText(htmlFile, html);
                return ConvertToDocx(htmlFile);
            }
            finally
            {
                try
                {
                    Directory.Delete(work, true);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>A .docx holding the text, one paragraph a line.</summary>
        private static MemoryStream FromText(string text)
        {
            var ms = new MemoryStream();
            using (var doc = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                var main = doc.AddMainDocumentPart();
                var body = new W.Body();
                foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
                {
                    body.AppendChild(new W.Paragraph(new W.Run(new W.Text(line) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })));
                }
                body.AppendChild(new W.SectionProperties(new W.PageSize { Width = 11906, Height = 16838 }, new W.PageMargin { Top = 1440, Bottom = 1440, Left = 1440, Right = 1440, Header = 720, Footer = 720 }));
                main.Document = new W.Document(body);
            }
            ms.Position = 0;
            return ms;
        }

        /// <summary>The sections: each w:sectPr closes the paragraphs before it; the body's last sectPr closes the rest.</summary>
        public SectionCollection Sections
        {
            get
            {
                var body = _package.MainDocumentPart.Document.Body;
                var sections = new List<Section>();
                var content = new List<DocumentFormat.OpenXml.OpenXmlElement>();
                foreach (var e in body.Elements())
                {
                    if (e is W.SectionProperties last)
                    {
                        sections.Add(new Section(last, content));
                        content = new List<DocumentFormat.OpenXml.OpenXmlElement>();
                        continue;
                    }
                    content.Add(e);
                    var inner = (e as W.Paragraph)?.ParagraphProperties?.SectionProperties;
                    if (inner != null)
                    {
                        sections.Add(new Section(inner, content));
                        content = new List<DocumentFormat.OpenXml.OpenXmlElement>();
                    }
                }
                if (content.Count > 0 || sections.Count == 0)
                {
                    sections.Add(new Section(body.AppendChild(new W.SectionProperties()), content));
                }
                return new SectionCollection(sections);
            }
        }

        public IEnumerator<Node> GetEnumerator() => Sections.Cast<Node>().GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public Document(Stream stream)
        {
            _stream = OfficeFiles.ReadCopy(stream);
            // Aspose.Words detects the format from the stream's content; this stub reads only
            // ZIP-based Office Open XML and throws for anything else.
            if (!OfficeFiles.IsZip(_stream))
            {
                throw new NotSupportedException("Aspose.Words stand-in: only Office Open XML (.docx) documents can be read from a stream.");
            }
            _package = WordprocessingDocument.Open(_stream, true);
        }

        private static MemoryStream ConvertToDocx(string fileName)
        {
            var tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".docx");
            try
            {
                OfficeFiles.Convert("Aspose.Words", fileName, tmp, ".docx");
                return OfficeFiles.ReadCopy(tmp);
            }
            finally
            {
                File.Delete(tmp);
            }
        }

        public Aspose.Words.Properties.BuiltInDocumentProperties BuiltInDocumentProperties => new Aspose.Words.Properties.BuiltInDocumentProperties(new OfficeProperties(_package));

        public Aspose.Words.Properties.CustomDocumentProperties CustomDocumentProperties => new Aspose.Words.Properties.CustomDocumentProperties(new OfficeProperties(_package));

        /// <summary>
        /// Aspose.Words counts pages by laying the document out; this stub takes the Pages value
        /// read through OfficeProperties from the package and raises it to 1 when it is lower.
        /// </summary>
        public int PageCount => Math.Max(1, new OfficeProperties(_package).Pages);

        /// <summary>
        /// Unlike Aspose.Words, which honours isDeep and returns nodes of every type for
        /// NodeType.Any, this stub ignores isDeep and always searches the whole main document: Any
        /// yields only drawings and embedded objects, and Section, Body or Document yield an empty
        /// collection.
        /// </summary>
        public NodeCollection GetChildNodes(NodeType nodeType, bool isDeep)
        {
            var nodes = new List<Node>();
            if (nodeType == NodeType.Table)
            {
                nodes.AddRange(_package.MainDocumentPart.Document.Descendants<W.Table>().Select(t => (Node)new Aspose.Words.Tables.Table(t)));
            }
            if (nodeType == NodeType.Paragraph)
            {
                nodes.AddRange(_package.MainDocumentPart.Document.Descendants<W.Paragraph>().Select(p => (Node)new Paragraph(p)));
            }
            if (nodeType == NodeType.Shape || nodeType == NodeType.Any)
            {
                foreach (var drawing in _package.MainDocumentPart.Document.Descendants<W.Drawing>())
                {
                    nodes.Add(new Aspose.Words.Drawing.Shape(drawing, null));
                }
                var main = _package.MainDocumentPart;
                foreach (var obj in main.Document.Descendants<W.EmbeddedObject>())
                {
                    var ole = obj.Descendants().FirstOrDefault(e => e.LocalName == "OLEObject");
                    var id = ole?.GetAttributes().FirstOrDefault(a => a.LocalName == "id" && a.NamespaceUri.Contains("relationships")).Value;
                    var progId = ole?.GetAttributes().FirstOrDefault(a => a.LocalName == "ProgID").Value;
                    OpenXmlPart part = null;
                    if (id != null)
                    {
                        main.TryGetPartById(id, out part);
                    }
                    nodes.Add(new Aspose.Words.Drawing.Shape(obj, part == null ? null : new Aspose.Words.Drawing.OleFormat(part, progId)));
                }
            }
            return new NodeCollection(nodes);
        }

        /// <summary>
        /// In Aspose.Words GetText keeps control characters such as paragraph and section marks,
        /// unlike ToString(SaveFormat.Text); in this stub both give the same text, paragraphs
        /// joined by Environment.NewLine.
        /// </summary>
        public string GetText() => ToString(SaveFormat.Text);

        public string ToString(SaveFormat saveFormat)
        {
            // Aspose.Words can render the document to a string in other formats as well; this stub
            // throws for every format but Text.
            if (saveFormat != SaveFormat.Text)
            {
                throw new NotSupportedException("Aspose.Words stand-in: Document.ToString(" + saveFormat + ") is not supported; only SaveFormat.Text.");
            }
            var body = _package.MainDocumentPart?.Document?.Body;
            if (body == null)
            {
                return string.Empty;
            }
            var lines = new List<string>();
            foreach (var p in body.Descendants<W.Paragraph>())
            {
                var sb = new System.Text.StringBuilder();
                foreach (var e in p.Descendants())
                {
                    switch (e)
                    {
                        case W.Text t:
                            sb.Append(t.Text);
                            break;
                        case W.TabChar:
                            sb.Append('\t');
                            break;
                        case W.Break:
                            sb.Append(Environment.NewLine);
                            break;
                    }
                }
                lines.Add(sb.ToString());
            }
            return string.Join(Environment.NewLine, lines) + Environment.NewLine;
        }

        public void Save(string fileName)
        {
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            Save(fileName, ext switch
            {
                ".doc" => SaveFormat.Doc,
                ".pdf" => SaveFormat.Pdf,
                ".rtf" => SaveFormat.Rtf,
                ".odt" => SaveFormat.Odt,
                ".html" or ".htm" => SaveFormat.Html,
                ".txt" => SaveFormat.Text,
                ".docm" => SaveFormat.Docm,
                _ => SaveFormat.Docx
            });
        }

        public void Save(string fileName, Aspose.Words.Saving.SaveOptions saveOptions) => Save(fileName, saveOptions.SaveFormat);

        public void Save(string fileName, SaveFormat saveFormat)
        {
            _package.Save();
            switch (saveFormat)
            {
                // Aspose.Words converts the package to the chosen variant, macro-enabled or
                // template; this stub writes the same bytes for all four formats, so the package
                // keeps the content type it was loaded with.
                case SaveFormat.Docx:
                case SaveFormat.Docm:
                case SaveFormat.Dotx:
                case SaveFormat.Dotm:
                    File.WriteAllBytes(fileName, _stream.ToArray());
                    break;
                case SaveFormat.Text:
                    File.WriteAllText(fileName, ToString(SaveFormat.Text));
                    break;
                // Aspose.Words writes these formats itself; this stub saves a temporary .docx and
                // passes it to OfficeFiles.Convert with the target's extension, or the lowercased
                // format name when the file name has none.
                default:
                    var tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".docx");
                    try
                    {
                        File.WriteAllBytes(tmp, _stream.ToArray());
                        OfficeFiles.Convert("Aspose.Words", tmp, fileName, Path.GetExtension(fileName) is { Length: > 0 } e ? e : "." + saveFormat.ToString().ToLowerInvariant());
                    }
                    finally
                    {
                        File.Delete(tmp);
                    }
                    break;
            }
        }

        public void Dispose()
        {
            _package.Dispose();
            _stream.Dispose();
        }
    }
}

namespace Aspose.Words.Drawing
{
    public class Shape : Node
    {
        private readonly DocumentFormat.OpenXml.OpenXmlElement _element;

        internal Shape(DocumentFormat.OpenXml.OpenXmlElement element, OleFormat oleFormat)
        {
            _element = element;
            OleFormat = oleFormat;
        }

        public OleFormat OleFormat { get; }

        /// <summary>Image for a DrawingML picture, OleObject for an embedded object.</summary>
        public ShapeType ShapeType => OleFormat != null ? ShapeType.OleObject : _element.Descendants<DocumentFormat.OpenXml.Drawing.Pictures.Picture>().Any() ? ShapeType.Image : ShapeType.NonPrimitive;

        private DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent Extent => _element.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>().FirstOrDefault();

        /// <summary>Width in points (DrawingML stores EMU, 12700 a point).</summary>
        public double Width
        {
            get => (Extent?.Cx?.Value ?? 0) / 12700.0;
            set => SetSize(value, Height);
        }

        public double Height
        {
            get => (Extent?.Cy?.Value ?? 0) / 12700.0;
            set => SetSize(Width, value);
        }

        private void SetSize(double width, double height)
        {
            long cx = (long)Math.Round(width * 12700), cy = (long)Math.Round(height * 12700);
            if (Extent != null)
            {
                Extent.Cx = cx;
                Extent.Cy = cy;
            }
            foreach (var ext in _element.Descendants<DocumentFormat.OpenXml.Drawing.Extents>())
            {
                ext.Cx = cx;
                ext.Cy = cy;
            }
        }

        /// <summary>Removes the shape (its w:object element) from the document.</summary>
        public void Remove() => _element.Remove();
    }

    public class OleFormat
    {
        private readonly OpenXmlPart _part;

        internal OleFormat(OpenXmlPart part, string progId)
        {
            _part = part;
            ProgId = progId ?? string.Empty;
        }

        internal string ProgId { get; }

        public string SuggestedFileName => _part is EmbeddedPackagePart ? Path.GetFileNameWithoutExtension(_part.Uri.OriginalString) + SuggestedExtension : string.Empty;

        /// <summary>
        /// Aspose.Words gives the caption shown under the object's icon; this stub always gives an
        /// empty string.
        /// </summary>
        public string IconCaption => string.Empty;

        public string SuggestedExtension => AsposeStandIn.EmbeddedParts.Extension(_part, ProgId);

        public void Save(Stream stream)
        {
            using var s = _part.GetStream(FileMode.Open, FileAccess.Read);
            s.CopyTo(stream);
        }
    }
}
