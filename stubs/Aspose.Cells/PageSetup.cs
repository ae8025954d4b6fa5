// Stand-in for Aspose.Cells: page setup, visibility, find, text (CSV) load/save, PDF save and the fit-to-page scale of a
// sheet. Page setup goes to ClosedXML's print settings; PDF is written by LibreOffice headless from the saved .xlsx
// (else NotSupportedException); CSV is read and written here.
using System.Text;
using Aspose.Cells.Drawing;
using ClosedXML.Excel;

namespace Aspose.Cells
{
    public enum PaperSizeType
    {
        PaperLetter = 1,
        PaperLegal = 5,
        PaperA3 = 8,
        PaperA4 = 9,
        PaperA5 = 11
    }

    public enum PageOrientationType
    {
        Landscape,
        Portrait
    }

    public enum LookInType
    {
        Formulas,
        Values,
        ValuesExcludeFormulaCell,
        Comments,
        OnlyFormulas,
        OriginalValues
    }

    public enum LookAtType
    {
        Contains,
        StartWith,
        EndWith,
        EntireContent
    }

    public class FindOptions
    {
        public bool RegexKey { get; set; }
        public LookInType LookInType { get; set; } = LookInType.Values;
        public LookAtType LookAtType { get; set; } = LookAtType.Contains;
    }

    public class PageSetup
    {
        private readonly IXLPageSetup _setup;

        internal PageSetup(IXLPageSetup setup)
        {
            _setup = setup;
        }

        public int FitToPagesWide
        {
            get => _setup.PagesWide;
            set => _setup.PagesWide = value;
        }

        public int FitToPagesTall
        {
            get => _setup.PagesTall;
            set => _setup.PagesTall = value;
        }

        /// <summary>
        /// Only A3, A5, Letter, Legal and A4 are mapped, in both directions. Any other paper size
        /// on the sheet reads as PaperA4, and any other value is written as A4. Aspose.Cells keeps
        /// many more paper sizes.
        /// </summary>
        public PaperSizeType PaperSize
        {
            get => _setup.PaperSize switch
            {
                XLPaperSize.A3Paper => PaperSizeType.PaperA3,
                XLPaperSize.A5Paper => PaperSizeType.PaperA5,
                XLPaperSize.LetterPaper => PaperSizeType.PaperLetter,
                XLPaperSize.LegalPaper => PaperSizeType.PaperLegal,
                _ => PaperSizeType.PaperA4
            };
            set => _setup.PaperSize = value switch
            {
                PaperSizeType.PaperA3 => XLPaperSize.A3Paper,
                PaperSizeType.PaperA5 => XLPaperSize.A5Paper,
                PaperSizeType.PaperLetter => XLPaperSize.LetterPaper,
                PaperSizeType.PaperLegal => XLPaperSize.LegalPaper,
                _ => XLPaperSize.A4Paper
            };
        }

        public PageOrientationType Orientation
        {
            get => _setup.PageOrientation == XLPageOrientation.Landscape ? PageOrientationType.Landscape : PageOrientationType.Portrait;
            set => _setup.PageOrientation = value == PageOrientationType.Landscape ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;
        }

        /// <summary>Printable width in points of the paper in its orientation, less ClosedXML's left and right margins.</summary>
        internal double PrintableWidth
        {
            get
            {
                var (w, h) = PaperSize switch
                {
                    PaperSizeType.PaperA3 => (842.0, 1191.0),
                    PaperSizeType.PaperA5 => (420.0, 595.0),
                    PaperSizeType.PaperLetter => (612.0, 792.0),
                    PaperSizeType.PaperLegal => (612.0, 1008.0),
                    _ => (595.0, 842.0)
                };
                var width = Orientation == PageOrientationType.Landscape ? h : w;
                return width - (_setup.Margins.Left + _setup.Margins.Right) * 72.0;
            }
        }
    }

    public abstract class LoadOptions
    {
    }

    public class TxtLoadOptions : LoadOptions
    {
        public Encoding Encoding { get; set; } = Encoding.UTF8;
        public string Separator { get; set; } = ",";
    }

    public abstract class SaveOptions
    {
    }

    public class TxtSaveOptions : SaveOptions
    {
        public string SeparatorString { get; set; } = ",";
        public Encoding Encoding { get; set; } = new UTF8Encoding(false);
    }

    public class PdfSaveOptions : SaveOptions
    {
        public Aspose.Cells.Rendering.PdfCompliance Compliance { get; set; }
        public bool ExportDocumentStructure { get; set; }
        internal int Dpi { get; private set; } = 220;
        internal int JpegQuality { get; private set; } = 100;

        public void SetImageResample(int desiredPPI, int jpegQuality)
        {
            Dpi = desiredPPI;
            JpegQuality = jpegQuality;
        }
    }

    public class Range : IEnumerable<Cell>
    {
        private readonly IXLRange _range;

        internal Range(IXLRange range)
        {
            _range = range;
        }

        public IEnumerator<Cell> GetEnumerator() => _range.Cells().Select(c => new Cell(c)).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal static class CsvText
    {
        internal static List<List<string>> Parse(string text, string separator)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        field.Append(c);
                    }
                }
                else if (c == '"' && field.Length == 0)
                {
                    quoted = true;
                }
                else if (string.CompareOrdinal(text, i, separator, 0, separator.Length) == 0)
                {
                    row.Add(field.ToString());
                    field.Clear();
                    i += separator.Length - 1;
                }
                else if (c == '\n' || c == '\r')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }
                    row.Add(field.ToString());
                    field.Clear();
                    rows.Add(row);
                    row = new List<string>();
                }
                else
                {
                    field.Append(c);
                }
            }
            if (field.Length > 0 || row.Count > 0)
            {
                row.Add(field.ToString());
                rows.Add(row);
            }
            return rows;
        }

        internal static string Quote(string value, string separator)
        {
            return value.Contains(separator) || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
                ? "\"" + value.Replace("\"", "\"\"") + "\""
                : value;
        }
    }
}

namespace Aspose.Cells.Drawing
{
    public class ShapeCollection
    {
        private readonly IXLWorksheet _sheet;

        internal ShapeCollection(IXLWorksheet sheet)
        {
            _sheet = sheet;
        }

        /// <summary>Pictures of the sheet (ClosedXML does not model charts or other drawings).</summary>
        public int Count => _sheet.Pictures.Count;
    }
}

namespace Aspose.Cells.Rendering
{
    public enum PdfCompliance
    {
        None,
        Pdf14,
        PdfA1a,
        PdfA1b
    }

    /// <summary>
    /// This class is empty in this stub. The Aspose.Cells class carries rendering settings such as
    /// the image type and one page per sheet.
    /// </summary>
    public class ImageOrPrintOptions
    {
    }

    /// <summary>
    /// Page scale of a sheet printed fit-to-width: the printable paper width divided by the width of the used columns
    /// (column widths in characters taken as 7 pixels each plus 5 pixels padding, at 96 dpi), at most 1.
    /// </summary>
    public class SheetRender
    {
        /// <summary>
        /// The options are ignored and nothing is rendered; only PageScale is worked out.
        /// Aspose.Cells lays the sheet out into pages that it can draw to images.
        /// </summary>
        public SheetRender(Worksheet worksheet, ImageOrPrintOptions options)
        {
            var sheet = worksheet.Sheet;
            var last = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
            double widthPt = 0;
            for (var c = 1; c <= last; c++)
            {
                var col = sheet.Column(c);
                if (!col.IsHidden)
                {
                    widthPt += (col.Width * 7 + 5) * 0.75;
                }
            }
            var printable = worksheet.PageSetup.PrintableWidth;
            PageScale = widthPt <= 0 || worksheet.PageSetup.FitToPagesWide != 1 ? 1.0 : Math.Min(1.0, printable / widthPt);
        }

        public double PageScale { get; }
    }
}
