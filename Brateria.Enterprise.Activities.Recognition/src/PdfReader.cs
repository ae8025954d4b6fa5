using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common.Structures;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;

namespace Brateria.Enterprise.Activities.Recognition
{
    /// <summary>
    /// Reads the text layer of a PDF into OCR pages: blocks, lines, words and characters, with
    /// their positions as fractions [0-1] of the page (left/top from the upper left corner). Pages
    /// without text are added empty, so page indices stay those of the document.
    /// </summary>
    public class PdfReader
    {
        private readonly OcrSettings _ocrSettings;

        public PdfReader(OcrSettings ocrSettings)
        {
            _ocrSettings = ocrSettings;
        }

        /// <summary>
        /// Adds the pages of the file (those of the OCR profile's region, or all when there is no
        /// profile) to result and returns it. With adjustZones, the positions on a rotated page are
        /// given as the page is shown (upright); otherwise as the page is stored.
        /// </summary>
        public OcrResult ExtractWords(string fileName, OcrResult result, bool adjustZones)
        {
            return ExtractWords(fileName, result, adjustZones, null);
        }

        internal OcrResult ExtractWords(string fileName, OcrResult result, bool adjustZones, List<int> includedPages)
        {
            result ??= new OcrResult();
            if (string.IsNullOrEmpty(result.MediaFileName))
                result.MediaFileName = fileName;

            using var document = UglyToad.PdfPig.PdfDocument.Open(fileName);
            var pageIndices = includedPages ?? GetPageIndices(document.NumberOfPages);

            foreach (var pageIndex in pageIndices.Where(p => p >= 0 && p < document.NumberOfPages))
            {
                var page = document.GetPage(pageIndex + 1);
                result.Pages.Add(ReadPage(page, pageIndex, adjustZones));
            }

            return result;
        }

        /// <summary>
        /// Zero-based indices of the pages the OCR profile's region names ("1-N", "1,3", ...).
        /// </summary>
        private List<int> GetPageIndices(int pageCount)
        {
            var region = _ocrSettings?.Region;
            if (region == null || string.IsNullOrWhiteSpace(region.SearchablePages))
                return Enumerable.Range(0, pageCount).ToList();

            return Common.ProcessPagesGenerator.GenerateProcessPages(region.SearchablePages, pageCount, Math.Max(1, region.Step))
                .Select(p => p - 1)
                .ToList();
        }

        private static OcrPage ReadPage(Page page, int pageIndex, bool upright)
        {
            var ocrPage = new OcrPage(OcrPage.OcrPageTypes.Aspose);
            var words = page.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
            var box = new PageBox(page, upright);

            if (words.Count > 0)
            {
                IReadOnlyList<TextBlock> blocks = new DocstrumBoundingBoxes().GetBlocks(words);
                int blockIndex = 0;
                foreach (var block in blocks)
                {
                    var ocrBlock = new OcrBlock() { PageIndex = pageIndex };
                    box.Place(block.BoundingBox, out var left, out var top, out var width, out var height);
                    ocrBlock.Left = left;
                    ocrBlock.Top = top;
                    ocrBlock.Width = width;
                    ocrBlock.Height = height;

                    foreach (var line in block.TextLines)
                    {
                        var ocrLine = new OcrLine();
                        foreach (var word in line.Words)
                        {
                            var ocrWord = ToOcrWord(word, pageIndex, blockIndex, box);
                            ocrLine.Words.Add(ocrWord);
                            ocrBlock.Words.Add(ocrWord);
                            ocrPage.Words.Add(ocrWord);
                        }

                        if (ocrLine.Words.Count > 0)
                            ocrPage.Lines.Add(ocrLine);
                    }

                    ocrPage.Blocks.Add(ocrBlock);
                    blockIndex++;
                }
            }

            // Reading order: top to bottom, then left to right.
            ocrPage.Lines = ocrPage.Lines.OrderBy(l => Math.Round(l.Top, 3)).ThenBy(l => l.Left).ToList();
            ocrPage.PageIndex = pageIndex;
            ocrPage.PlainText = string.Join(Environment.NewLine, ocrPage.Lines.Select(l => l.Text));
            return ocrPage;
        }

        private static OcrWord ToOcrWord(Word word, int pageIndex, int blockIndex, PageBox box)
        {
            box.Place(word.BoundingBox, out var left, out var top, out var width, out var height);
            var ocrWord = new OcrWord()
            {
                Text = word.Text,
                PageIndex = pageIndex,
                BlockIndex = blockIndex,
                Left = left,
                Top = top,
                Width = width,
                Height = height,
                Confidence = 100,
                Orientation = box.Rotation,
                Chars = new List<OcrChar>(),
            };

            int charIndex = 0;
            foreach (var letter in word.Letters)
            {
                box.Place(letter.GlyphRectangle, out var cLeft, out var cTop, out var cWidth, out var cHeight);
                ocrWord.Chars.Add(new OcrChar()
                {
                    Text = letter.Value,
                    PageIndex = pageIndex,
                    BlockIndex = blockIndex,
                    Left = cLeft,
                    Top = cTop,
                    Width = cWidth,
                    Height = cHeight,
                    Confidence = 100,
                    CharIndex = charIndex++,
                });
            }

            return ocrWord;
        }

        /// <summary>
        /// Turns PDF rectangles (points, origin lower left) into fractions of the page with the
        /// origin upper left, for the page as stored or as shown (turned by its rotation).
        /// </summary>
        private sealed class PageBox
        {
            private readonly double _x0;
            private readonly double _y0;
            private readonly double _width;
            private readonly double _height;

            public PageBox(Page page, bool upright)
            {
                var cropBox = page.CropBox.Bounds;
                _x0 = cropBox.Left;
                _y0 = cropBox.Bottom;
                _width = cropBox.Width > 0 ? cropBox.Width : page.Width;
                _height = cropBox.Height > 0 ? cropBox.Height : page.Height;
                Rotation = upright ? ((page.Rotation.Value % 360) + 360) % 360 : 0;
            }

            public int Rotation { get; }

            public void Place(PdfRectangle rect, out double left, out double top, out double width, out double height)
            {
                // Stored orientation: x to the right, y downwards from the top edge.
                double l = (rect.Left - _x0) / _width;
                double r = (rect.Right - _x0) / _width;
                double t = (_y0 + _height - rect.Top) / _height;
                double b = (_y0 + _height - rect.Bottom) / _height;

                switch (Rotation)
                {
                    case 90:
                        // Turned clockwise: the stored top edge becomes the right edge.
                        (l, r, t, b) = (1 - b, 1 - t, l, r);
                        break;
                    case 180:
                        (l, r, t, b) = (1 - r, 1 - l, 1 - b, 1 - t);
                        break;
                    case 270:
                        (l, r, t, b) = (t, b, 1 - r, 1 - l);
                        break;
                }

                left = Clamp(Math.Min(l, r));
                top = Clamp(Math.Min(t, b));
                width = Clamp(Math.Abs(r - l));
                height = Clamp(Math.Abs(b - t));
            }

            private static double Clamp(double value) => Math.Min(Math.Max(value, 0), 1);
        }
    }
}
