/*
 * Flags blank pages in a PDF. Execute opens the workflow document's first media file, walks its
 * pages in order, checks for cancellation and reports progress on each, and records the zero-based
 * index of each blank page as an Alternative. A page is blank when it has no drawable content or
 * only pure-white images, and text extraction finds only whitespace.
 */
using Aspose.Pdf;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Threading;
using Brateria.Enterprise.Common;
using System.IO;
using SkiaSharp;
using Aspose.Pdf.Text;

namespace Brateria.Enterprise.Activities.Removal
{
    public class BlankPageDetectorPdf(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
    {
        private readonly IProgress<ProgressMessage> _progress = progress;
        private readonly int _processId = processId;
        private readonly CancellationToken _ct = ct;

        /// <summary>
        /// Results are in ascending page order, and the list is empty if no page is blank. On
        /// cancellation the exception escapes mid-scan and the partial list is lost.
        /// </summary>
        public List<IAlternative> Execute(WorkflowDocument file)
        {
            var alternatives = new List<IAlternative>();

            using (var document = new Document(file.Media[0].FileName))
            {
                // Aspose numbers pages from 1, so the first page is reported as 0.
                int pageIndex = 0;
                foreach (var page in document.Pages)
                {
                    _ct.ThrowIfCancellationRequested();
                    _progress?.Report(new ProgressMessage($"Checking page: {pageIndex}", _processId));

                    if (IsBlankPage(page))
                    {
                        alternatives.Add(new Alternative{PageIndex = pageIndex});
                    }
                    page.Dispose();
                    pageIndex++;
                }
            }
            return alternatives;
        }

        private bool HasOnlyWhiteColor(Page page)
        {
            return true;
        }

        /// <summary>
        /// The image is saved into memory and decoded with SkiaSharp. Alpha is ignored, so a
        /// transparent pixel with white RGB still counts as white. The check stops at the first
        /// channel below 255.
        /// </summary>
        private bool IsWhiteImage(XImage image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms);
                // Rewind so Decode reads the saved bytes from the start.
                ms.Position = 0;

                using (var bitmap = SKBitmap.Decode(ms))
                {
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        for (int x = 0; x < bitmap.Width; x++)
                        {
                            SKColor pixel = bitmap.GetPixel(x, y);
                            if (pixel.Red != 255 || pixel.Green != 255 || pixel.Blue != 255)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        private bool HasOnlyWhiteImages(Page page)
        {
            // A page with no image resources passes at once.
            if (page.Resources.Images.Count == 0)
            {
                return true;
            }

            foreach (XImage image in page.Resources.Images)
            {
                if (!IsWhiteImage(image))
                {
                    return false;
                }
            }

            return true;
        }

        private bool IsBlankPage(Page page)
        {
            // Because && binds tighter than ||, the page needs either no contents and no
            // annotations, or white images, and in both cases no extractable text.
            return (page.Contents.Count == 0 && page.Annotations.Count == 0 || HasOnlyWhiteImages(page) && HasOnlyWhiteColor(page)) && PdfPageHasNoText(page);
        }

        private static bool PdfPageHasNoText(Page page)
        {
            var textAbsorber = new TextAbsorber();
            page.Accept(textAbsorber);

            var extractedText = textAbsorber.Text;
            // Whitespace-only text such as "  \n" trims to length 0 and counts as no text.
            return extractedText.Trim().Length == 0;
        }
    }
}
