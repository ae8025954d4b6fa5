using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Bert
{
    /// <summary>
    /// Specialized text optimizer for BERT text classification
    /// Handles page selection, separator pages and whitespace normalization
    /// </summary>
    public class TextOptimizer
    {
        /// <summary>
        /// Whether to preserve original page structure in optimized text
        /// </summary>
        public bool PreserveOriginalPages { get; set; } = false;

        /// <summary>
        /// Whether to add page separators in the joined text
        /// </summary>
        public bool AddPageSeparator { get; set; } = false;

        public ILocator Locator { get; set; }
        public IProgress<ProgressMessage> Progress { get; set; }
        public string OptimizeText(OcrResult ocrResult, string searchablePages)
        {
            return OptimizeText(ocrResult, searchablePages, 1);
        }

        public string OptimizeText(OcrResult ocrResult, string searchablePages, int step)
        {
            if (ocrResult?.Pages == null || !ocrResult.Pages.Any())
                return string.Empty;

            // PageIndex is zero-based, so the count is the highest index plus one, e.g. indexes 0
            // to 4 give 5.
            int maxPageIndex = ocrResult.Pages.Any() ? ocrResult.Pages.Max(p => p.PageIndex) + 1 : 1;
            // The generated numbers are one-based; they are matched against PageIndex + 1 below.
            List<int> processPages = ProcessPagesGenerator.GenerateProcessPages(searchablePages, maxPageIndex, step);
            List<int> separatorPages = null;

            if (!processPages.Any())
                return string.Empty;

            StringBuilder joinedText = new StringBuilder();

            if (Locator != null)
            {
                WorkflowDocument document = new WorkflowDocument("dummy.pdf", new Medium("dummy.pdf") { OcrResults = [ocrResult] });
                // The locator runs over a one-document wrapper around this OCR result, and the
                // page of each hit counts as a separator page.
                List<Common.Interfaces.IAlternative> alternatives = Locator.Execute(null, [document], 0, Progress, CancellationToken.None, true, ".*");
                if (alternatives != null && alternatives.Any())
                {
                    separatorPages = alternatives.Select(p => p.PageIndex).Distinct().ToList();
                    separatorPages.Sort();
                }
            }

            int separatorOffset = 0;
            foreach (OcrPage page in ocrResult.Pages)
            {
                if (separatorPages?.Contains(page.PageIndex) == true)
                {
                    if (PreserveOriginalPages)
                    {
                        // When preserving pages, separator pages are dropped without shifting the
                        // numbering of later pages.
                        continue;
                    }
                    else
                    {
                        // Each separator seen so far lowers the page number of this and every
                        // later page by one, e.g. with a separator at index 1, index 2 is matched
                        // as page 2.
                        separatorOffset++;
                        continue;
                    }
                }

                if (!processPages.Contains(((page.PageIndex + 1) - separatorOffset)))
                {
                    continue;
                }

                string pageText = ExtractPageText(page);
                if (!string.IsNullOrWhiteSpace(pageText))
                {
                    // Line breaks go only between pages, so the text never starts with an empty
                    // line.
                    if (joinedText.Length > 0)
                    {
                        joinedText.AppendLine();
                    }

                    // Add page separator if enabled
                    if (AddPageSeparator)
                    {
                        // The marker carries the shifted one-based number padded to four digits,
                        // e.g. [PAGE0003], and stays inline after BERT optimization.
                        joinedText.Append($"[PAGE{(page.PageIndex + 1) - separatorOffset:D4}] ");
                    }

                    joinedText.Append(pageText);
                }
            }

            // If not preserving pages, apply BERT-specific optimizations
            string optimizedText = !PreserveOriginalPages
                ? OptimizeTextForBert(joinedText.ToString())
                : joinedText.ToString().Trim();
            return optimizedText;
        }

        /// <summary>
        /// Extract text content from a single OCR page
        /// </summary>
        private string ExtractPageText(OcrPage page)
        {
            // Use PlainText if available (pre-processed by OCR engine)
            if (!string.IsNullOrWhiteSpace(page.PlainText))
            {
                // PlainText wins over Lines, and Lines win over Ocr.
                return page.PlainText.Trim();
            }

            // Otherwise, reconstruct from lines
            if (page.Lines != null && page.Lines.Any())
            {
                return string.Join(System.Environment.NewLine,
                    page.Lines.Where(line => !string.IsNullOrWhiteSpace(line.Text))
                             .Select(line => line.Text.Trim())
                             .Where(text => !string.IsNullOrEmpty(text)));
            }

            // Fallback to OCR fields
            return page.Ocr?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Optimize text specifically for BERT model processing
        /// Drops single-character lines and normalizes whitespace
        /// </summary>
        private string OptimizeTextForBert(string text)
        {
            // All line breaks become single spaces and lines of one character after trimming are
            // dropped, e.g. "ab\n  c   d \nx" gives "ab c d".
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            // Step 1: Basic line cleanup
            List<string> rawLines = text
                .Split(['\r', '\n'], System.StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => !string.IsNullOrEmpty(line) && line.Length > 1)
                .ToList();

            // Step 2: Whitespace normalization
            List<string> cleanedLines = rawLines
                .Select(line => Regex.Replace(line, @"\s+", " "))
                .ToList();

            // Step 3: Join with single space
            string joinedText = string.Join(" ", cleanedLines);

            // Step 4: Final cleanup
            return joinedText.Trim();
        }

    }
}
