// Stand-in for Aspose.Words: sections, page setup, paragraphs, tables, shape sizes, load and PDF save options. These edit
// the WordprocessingML of the document (sectPr, ind, tblW, drawing extents); PDF itself is written by LibreOffice
// headless (see Document.Save), else NotSupportedException.
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace Aspose.Words
{
    public enum LoadFormat
    {
        Auto = 0,
        Doc = 10,
        Docx = 20,
        Rtf = 30,
        Html = 50,
        Mhtml = 51,
        Odt = 60,
        Text = 62
    }

    public class SectionCollection : IEnumerable<Section>
    {
        private readonly List<Section> _sections;

        internal SectionCollection(List<Section> sections)
        {
            _sections = sections;
        }

        public int Count => _sections.Count;

        public Section this[int index] => _sections[index];

        public IEnumerator<Section> GetEnumerator() => _sections.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Section : Node
    {
        internal Section(W.SectionProperties properties, List<OpenXmlElement> content)
        {
            PageSetup = new PageSetup(properties);
            Body = new Body(content);
        }

        public PageSetup PageSetup { get; }

        public Body Body { get; }
    }

    public class Body : Node
    {
        private readonly List<OpenXmlElement> _content;

        internal Body(List<OpenXmlElement> content)
        {
            _content = content;
        }

        public NodeCollection GetChildNodes(NodeType nodeType, bool isDeep)
        {
            var nodes = new List<Node>();
            // Only NodeType.Paragraph is collected here, and any other node type gives an empty
            // collection. Aspose.Words returns the nodes of the type asked for.
            if (nodeType == NodeType.Paragraph)
            {
                foreach (var e in _content)
                {
                    if (e is W.Paragraph p)
                    {
                        nodes.Add(new Paragraph(p));
                    }
                    if (isDeep)
                    {
                        nodes.AddRange(e.Descendants<W.Paragraph>().Select(p => (Node)new Paragraph(p)));
                    }
                }
            }
            return new NodeCollection(nodes);
        }
    }

    /// <summary>Page size and margins of a section, in points (WordprocessingML stores twips).</summary>
    public class PageSetup
    {
        private readonly W.SectionProperties _sectPr;

        internal PageSetup(W.SectionProperties sectPr)
        {
            _sectPr = sectPr;
        }

        private W.PageMargin Margin => _sectPr.GetFirstChild<W.PageMargin>() ?? _sectPr.AppendChild(new W.PageMargin { Top = 1440, Bottom = 1440, Left = 1440, Right = 1440, Header = 720, Footer = 720 });

        /// <summary>
        /// Page width and height can only be read here. Aspose.Words also lets them be set.
        /// </summary>
        public double PageWidth => (_sectPr.GetFirstChild<W.PageSize>()?.Width?.Value ?? 11906) / 20.0;

        public double PageHeight => (_sectPr.GetFirstChild<W.PageSize>()?.Height?.Value ?? 16838) / 20.0;

        public double TopMargin
        {
            get => (Margin.Top?.Value ?? 1440) / 20.0;
            set => Margin.Top = (int)Math.Round(value * 20);
        }

        public double BottomMargin
        {
            get => (Margin.Bottom?.Value ?? 1440) / 20.0;
            set => Margin.Bottom = (int)Math.Round(value * 20);
        }

        public double LeftMargin
        {
            get => (Margin.Left?.Value ?? 1440) / 20.0;
            set => Margin.Left = (uint)Math.Round(value * 20);
        }

        public double RightMargin
        {
            get => (Margin.Right?.Value ?? 1440) / 20.0;
            set => Margin.Right = (uint)Math.Round(value * 20);
        }

        public double HeaderDistance
        {
            get => (Margin.Header?.Value ?? 720) / 20.0;
            set => Margin.Header = (uint)Math.Round(value * 20);
        }

        public double FooterDistance
        {
            get => (Margin.Footer?.Value ?? 720) / 20.0;
            set => Margin.Footer = (uint)Math.Round(value * 20);
        }
    }

    public class Paragraph : Node
    {
        internal Paragraph(W.Paragraph paragraph)
        {
            ParagraphFormat = new ParagraphFormat(paragraph);
        }

        public ParagraphFormat ParagraphFormat { get; }
    }

    /// <summary>Indents of a paragraph, in points.</summary>
    public class ParagraphFormat
    {
        private readonly W.Paragraph _paragraph;

        internal ParagraphFormat(W.Paragraph paragraph)
        {
            _paragraph = paragraph;
        }

        private W.Indentation Indentation(bool create)
        {
            var props = _paragraph.ParagraphProperties;
            if (props == null)
            {
                if (!create)
                {
                    return null;
                }
                props = _paragraph.PrependChild(new W.ParagraphProperties());
            }
            var ind = props.Indentation;
            if (ind == null && create)
            {
                ind = props.Indentation = new W.Indentation();
            }
            return ind;
        }

        private static double Twips(StringValue v) => v?.Value != null && double.TryParse(v.Value, out var d) ? d / 20.0 : 0.0;

        public double LeftIndent
        {
            get => Twips(Indentation(false)?.Left ?? Indentation(false)?.Start);
            set
            {
                var ind = Indentation(true);
                ind.Start = null;
                ind.Left = ((int)Math.Round(value * 20)).ToString();
            }
        }

        public double RightIndent
        {
            get => Twips(Indentation(false)?.Right ?? Indentation(false)?.End);
            set
            {
                var ind = Indentation(true);
                ind.End = null;
                ind.Right = ((int)Math.Round(value * 20)).ToString();
            }
        }
    }
}

namespace Aspose.Words.Tables
{
    public class PreferredWidth
    {
        private PreferredWidth(double percent)
        {
            Percent = percent;
        }

        internal double Percent { get; }

        public static PreferredWidth FromPercent(double percent) => new PreferredWidth(percent);
    }

    public class Table : Node
    {
        private readonly W.Table _table;

        internal Table(W.Table table)
        {
            _table = table;
        }

        /// <summary>
        /// Only setting is supported here, and only percentage widths can be made (FromPercent).
        /// Aspose.Words also reads the width back and has point and auto widths.
        /// </summary>
        public PreferredWidth PreferredWidth
        {
            set
            {
                var props = _table.GetFirstChild<W.TableProperties>() ?? _table.PrependChild(new W.TableProperties());
                props.TableWidth = new W.TableWidth { Type = W.TableWidthUnitValues.Pct, Width = ((int)Math.Round(value.Percent * 50)).ToString() };
            }
        }
    }
}

namespace Aspose.Words.Drawing
{
    public enum ShapeType
    {
        NonPrimitive = 0,
        Rectangle = 1,
        Image = 75,
        OleObject = 201
    }
}

namespace Aspose.Words.Loading
{
    public class LoadOptions
    {
        public LoadFormat LoadFormat { get; set; }

        public Aspose.Words.Settings.MsWordVersion MswVersion { get; set; }
    }
}

namespace Aspose.Words.Settings
{
    public enum MsWordVersion
    {
        Word2000,
        Word2002,
        Word2003,
        Word2007,
        Word2010,
        Word2013,
        Word2016,
        Word2019
    }
}

namespace Aspose.Words.Saving
{
    public enum PdfImageCompression
    {
        Auto,
        Jpeg
    }

    public enum PdfCompliance
    {
        Pdf17,
        Pdf20,
        PdfA1a,
        PdfA1b,
        PdfA2a,
        PdfA2u,
        PdfA4,
        PdfUa1,
        PdfUa2
    }

    public abstract class SaveOptions
    {
        public abstract SaveFormat SaveFormat { get; }
    }

    public class DownsampleOptions
    {
        public int Resolution { get; set; } = 220;
    }

    public class PdfSaveOptions : SaveOptions
    {
        public override SaveFormat SaveFormat => SaveFormat.Pdf;
        public PdfImageCompression ImageCompression { get; set; }
        public DownsampleOptions DownsampleOptions { get; } = new DownsampleOptions();
        public bool UseHighQualityRendering { get; set; }
        public PdfCompliance Compliance { get; set; }
        public bool ExportDocumentStructure { get; set; }
    }
}
