// Stand-in for Aspose.Pdf.Facades: PdfFileEditor.ResizeContents. PDFsharp draws each chosen page as a form
// shrunk into the margins given in percent of the page; the other pages are copied as they are.
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;

namespace Aspose.Pdf.Facades
{
    public sealed class PdfFileEditor
    {
        public sealed class ContentsResizeValue
        {
            private ContentsResizeValue(double percents)
            {
                Value = percents;
            }

            internal double Value { get; }

            public static ContentsResizeValue Percents(double value) => new(value);
        }

        public sealed class ContentsResizeParameters
        {
            public ContentsResizeParameters(ContentsResizeValue leftMargin, ContentsResizeValue contentsWidth, ContentsResizeValue rightMargin,
                ContentsResizeValue topMargin, ContentsResizeValue contentsHeight, ContentsResizeValue bottomMargin)
            {
                LeftMargin = leftMargin;
                ContentsWidth = contentsWidth;
                RightMargin = rightMargin;
                TopMargin = topMargin;
                ContentsHeight = contentsHeight;
                BottomMargin = bottomMargin;
            }

            internal ContentsResizeValue LeftMargin { get; }
            internal ContentsResizeValue ContentsWidth { get; }
            internal ContentsResizeValue RightMargin { get; }
            internal ContentsResizeValue TopMargin { get; }
            internal ContentsResizeValue ContentsHeight { get; }
            internal ContentsResizeValue BottomMargin { get; }
        }

        public bool ResizeContents(string source, string destination, int[] pages, ContentsResizeParameters parameters)
        {
            PdfBackend.EnsureFonts();
            var bytes = File.ReadAllBytes(source);
            using var input = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import);
            using var form = XPdfForm.FromStream(new MemoryStream(bytes));
            using var output = new PdfSharp.Pdf.PdfDocument();
            for (var i = 0; i < input.PageCount; i++)
            {
                if (!pages.Contains(i + 1))
                {
                    output.AddPage(input.Pages[i]);
                    continue;
                }
                var width = input.Pages[i].Width.Point;
                var height = input.Pages[i].Height.Point;
                var left = Part(parameters.LeftMargin, parameters.ContentsWidth, parameters.RightMargin, 0) / 100 * width;
                var contentWidth = Part(parameters.ContentsWidth, parameters.LeftMargin, parameters.RightMargin, 1) / 100 * width;
                var top = Part(parameters.TopMargin, parameters.ContentsHeight, parameters.BottomMargin, 0) / 100 * height;
                var contentHeight = Part(parameters.ContentsHeight, parameters.TopMargin, parameters.BottomMargin, 1) / 100 * height;
                var page = output.AddPage();
                page.Width = XUnit.FromPoint(width);
                page.Height = XUnit.FromPoint(height);
                form.PageNumber = i + 1;
                using var gfx = XGraphics.FromPdfPage(page);
                gfx.DrawImage(form, new XRect(left, top, contentWidth, contentHeight));
            }
            output.Save(destination);
            return true;
        }

        /// <summary>A value given, or (when null) what is left of 100 % after the other two. For the contents
        /// (kind 1) the other two are margins; for a margin (kind 0) a missing value is 0.</summary>
        private static double Part(ContentsResizeValue value, ContentsResizeValue other1, ContentsResizeValue other2, int kind)
        {
            if (value != null)
            {
                return value.Value;
            }
            // A missing margin becomes 0 here even when the other two values are given. Aspose
            // works out any one missing value from the other two.
            return kind == 1 ? 100 - (other1?.Value ?? 0) - (other2?.Value ?? 0) : 0;
        }
    }
}
