/*
 * Reads the text already present in each page of a PDF through the Foxit SDK and turns it into an
 * OcrResult of pages, lines and words whose positions are fractions of the page size. ExtractText
 * loads the document and, for each page, parses it and then runs three steps in order.
 * ExtractTextRects builds lines and words from the SDK's text rectangles, MergeLettersToWords
 * joins single-character rectangles into words, and AdjustOverlaps trims or widens word widths
 * between neighbours. A load failure or any exception writes a message to the console and yields
 * null instead of a partial result.
 */
using foxit.pdf;
using foxit.common.fxcrt;
using System;
using System.Linq;
using System.Collections.Generic;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.ZoneRemoval.Engines
{
    public class FoxitTextExtractor
    {
        public OcrResult ExtractText(string sourceFileName)
        {
            try
            {
                // The engine is initialized before any PDFDoc is created, since every later call
                // goes through the SDK.
                FoxitInitializer.InitializeEngine();

                OcrResult result = new OcrResult { MediaFileName = sourceFileName };

                using (PDFDoc doc = new PDFDoc(sourceFileName))
                {
                    // Load is called with a null password, and any code other than success ends
                    // the whole extraction with null.
                    foxit.common.ErrorCode err_code = doc.Load(null);
                    if (err_code != foxit.common.ErrorCode.e_ErrSuccess)
                    {
                        Console.WriteLine("The PDFDoc " + sourceFileName + " Error: " + err_code.ToString());
                        return null;
                    }

                    int pageCount = doc.GetPageCount();
                    for (int i = 0; i < pageCount; ++i)
                    {
                        using (PDFPage page = doc.GetPage(i))
                        {
                            OcrPage ocrPage = new OcrPage(OcrPage.OcrPageTypes.FoxitExistingText);
                            foxit.common.Rotation rotation = page.GetRotation();
                            float pdf_width = page.GetWidth();
                            float pdf_height = page.GetHeight();
                            // For a quarter-turn rotation the two dimensions are swapped, so that
                            // coordinates are normalized against the page's width and height in
                            // that orientation.
                            if(rotation == foxit.common.Rotation.e_Rotation90 || rotation == foxit.common.Rotation.e_Rotation270)
                            {
                                var t = pdf_width;
                                pdf_width = pdf_height;
                                pdf_height = t;
                            }

                            // Line-break state starts at zero on each page and is updated by
                            // reference inside ExtractTextRects.
                            int lastTop = 0;
                            int lastRight = 0;
                            // The page is parsed here, before a TextPage is built on it inside
                            // ExtractTextRects.
                            page.StartParse((int)PDFPage.ParseFlags.e_ParsePageNormal, null, false);

                            ExtractTextRects(page, ocrPage, pdf_width, pdf_height, ref lastTop, ref lastRight);
                            // Merging runs before AdjustOverlaps, so width adjustments apply to
                            // the merged words and to the rebuilt lines.
                            MergeLettersToWords(ocrPage);
                            AdjustOverlaps(ocrPage);

                            ocrPage.PageIndex = i;
                            result.Pages.Add(ocrPage);
                        }
                    }

                    Console.WriteLine("Convert PDF file to TEXT file.");
                }

                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return null;
        }

        private void ExtractTextRects(PDFPage page, OcrPage ocrPage, float width, float height, ref int lastTop, ref int lastRight)
        {
            using (TextPage tpage = new TextPage(page, (int)TextPage.TextParseFlags.e_ParseTextUseStreamOrder))
            {
                ocrPage.Ocr = tpage.GetText(TextPage.TextOrderFlag.e_TextDisplayOrder);
                // A start of 0 and a count of -1 ask for the rectangles covering all characters on
                // the page.
                int rectCount = tpage.GetTextRectCount(0, -1);
                if (rectCount > 0)
                {
                    for (int i = 0; i < rectCount; i++)
                    {
                        RectF rect = tpage.GetTextRect(i);
                        string sTemp = tpage.GetTextInRect(rect);

                        // Tops are compared after truncation to int, so rectangles whose tops fall
                        // within the same whole PDF unit stay on one line.
                        if (lastTop != (int)rect.top)
                        {
                            lastRight = (int)rect.right;
                            ocrPage.Lines.Add(new OcrLine());
                        }

                        // A horizontal gap larger than the rectangle's height, or 10 units if that
                        // is larger, also starts a new line. For example, with height 12, left 200
                        // and lastRight 180: 180 < 200 - 12 = 188, so the 20-unit gap breaks the
                        // line.
                        if (lastRight < rect.left - Math.Max(rect.top - rect.bottom, 10))
                        {
                            lastRight = (int)rect.right;
                            ocrPage.Lines.Add(new OcrLine());
                        }

                        // Values are fractions of the page size, and Top is flipped from the PDF's
                        // bottom-up origin. For example, with height 792 and rect.top 742, Top is
                        // (792 - 742) / 792 ≈ 0.063.
                        var word = new OcrWord
                        {
                            Text = sTemp,
                            Width = (rect.right - rect.left) / width,
                            Height = (rect.top - rect.bottom) / height,
                            Left = rect.left / width,
                            Top = (height - rect.top) / height
                        };
                        lastTop = (int)rect.top;
                        lastRight = (int)rect.right;

                        ocrPage.Lines.Last().Words.Add(word);
                        ocrPage.Words.Add(word);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same line-grouping and normalization steps as ExtractTextRects to the same
        /// rectangles.
        /// </summary>
        private void ExtractCharRects(PDFPage page, OcrPage ocrPage, float width, float height, ref int lastTop, ref int lastRight)
        {
            using (TextPage tpage = new TextPage(page, (int)TextPage.TextParseFlags.e_ParseTextUseStreamOrder))
            {
                ocrPage.Ocr = tpage.GetText(TextPage.TextOrderFlag.e_TextDisplayOrder);
                int rectCount = tpage.GetTextRectCount(0, -1);
                if (rectCount > 0)
                {
                    for (int i = 0; i < rectCount; i++)
                    {
                        RectF rect = tpage.GetTextRect(i);
                        string sTemp = tpage.GetTextInRect(rect);
                        if (lastTop != (int)rect.top)
                        {
                            lastRight = (int)rect.right;
                            ocrPage.Lines.Add(new OcrLine());
                        }
                        if (lastRight < rect.left - Math.Max(rect.top - rect.bottom, 10))
                        {
                            lastRight = (int)rect.right;
                            ocrPage.Lines.Add(new OcrLine());
                        }
                        var word = new OcrWord
                        {
                            Text = sTemp,
                            Width = (rect.right - rect.left) / width,
                            Height = (rect.top - rect.bottom) / height,
                            Left = rect.left / width,
                            Top = (height - rect.top) / height
                        };
                        lastTop = (int)rect.top;
                        lastRight = (int)rect.right;

                        ocrPage.Lines.Last().Words.Add(word);
                        ocrPage.Words.Add(word);
                    }
                }
            }
        }

        private void AdjustOverlaps(OcrPage ocrPage)
        {
            foreach (var ln in ocrPage.Lines)
            {
                int lineCount = ln.Words.Count;
                // Only lines taller than 0.005 of the page height get their neighbouring word
                // widths adjusted.
                if (ln.Height > 0.005)
                {
                    for (int i = 0; i < lineCount - 1; i++)
                    {
                        var overlapSize = ln.Words[i].Right - ln.Words[i + 1].Left;

                        // Overlapping, touching or nearly touching words (gap under 0.001) are
                        // shrunk so that the left word's width drops by the overlap plus 0.002.
                        // For example, an overlap of 0.004 removes 0.006.
                        if (overlapSize >= -0.001)
                        {
                            ln.Words[i].Width = ln.Words[i].Width - overlapSize - 0.002;
                        }
                        else if (overlapSize >= -0.02 && overlapSize <= -0.003)
                        {
                            // A gap between 0.003 and 0.02 is mostly closed by widening the left
                            // word by the gap minus 0.002. For example, a 0.01 gap adds 0.008.
                            // Gaps between 0.001 and 0.003, or above 0.02, are left as they are.
                            ln.Words[i].Width += -overlapSize - 0.002;
                        }
                    }
                }
                // The last word of each line is widened by 0.01, whatever the line's height.
                ln.Words[lineCount - 1].Width += 0.01;
            }
        }

        private void MergeLettersToWords(OcrPage ocrPage)
        {
            //check if there's any word containing more than one char
            if (ocrPage.Words.Any(p => p.Text.Length > 1))
            {
                return;
            }

            var lines = new List<OcrLine>();
            var words = new List<OcrWord>();
            foreach (var line in ocrPage.Lines)
            {
                var nl = new OcrLine();
                // The join threshold is half the line's average character width. For example, an
                // average of 0.01 gives 0.005, so a 0.003 gap merges and a 0.008 gap starts a new
                // word.
                var AvgCharWidth = line.Words.Select(p => p.Width).Average() / 2;
                // New word objects are built as copies, so the original letter objects are not
                // changed.
                var nw = new OcrWord
                {
                    Height = line.Words[0].Height,
                    Width = line.Words[0].Width,
                    Left = line.Words[0].Left,
                    Text = line.Words[0].Text,
                    Top = line.Words[0].Top
                };
                nl.Words.Add(nw);
                words.Add(nw);

                for (int i = 1; i < line.Words.Count; i++)
                {
                    var w = line.Words[i];
                    if (w.Left - nw.Right < AvgCharWidth)
                    {
                        // Merging stretches the current word to the letter's Right, appends its
                        // text and keeps the higher (smaller) Top. Height stays that of the word's
                        // first letter.
                        nw.Width = w.Right - nw.Left;
                        nw.Text += w.Text;
                        nw.Top = Math.Min(w.Top, nw.Top);
                    }
                    else
                    {
                        nw = new OcrWord
                        {
                            Height = w.Height,
                            Width = w.Width,
                            Left = w.Left,
                            Text = w.Text,
                            Top = w.Top
                        };
                        nl.Words.Add(nw);
                        words.Add(nw);
                    }
                }
                lines.Add(nl);
            }
            // Both lists are replaced together, so Words and the words inside Lines refer to the
            // same merged objects.
            ocrPage.Words = words;
            ocrPage.Lines = lines;
        }
    }
}
