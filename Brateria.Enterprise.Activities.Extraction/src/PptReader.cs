/*
 * Finds regex matches in the text of a PowerPoint presentation, slide by slide. Each selected
 * slide's text portions are split into trimmed, non-empty lines and passed to the base class's
 * ProcessRegex. Each match becomes an alternative tagged with its zero-based slide index, and each
 * slide's collected text becomes one OcrPage. When stopOnFirst is set, the first slide that yields
 * matches ends the search.
 */
using Brateria.Enterprise.Activities.Recognition;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Storage;
using Brateria.Enterprise.Common.Structures;
using Aspose.Slides;
using Aspose.Slides.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Activities.Extraction
{
    public class PptReader : BaseTextReader
    {
        

        public override (List<IAlternative>, OcrResult) SearchRegex(string fileName,
            List<IExtractionPattern> patterns,
            Region region,
            bool ignoreEmptyAlternatives,
            bool stopOnFirst)
        {
            List<IAlternative> alternatives = new();
            if (string.IsNullOrEmpty(fileName))
            {
                // An empty file name yields neither alternatives nor an OcrResult.
                return (null, null);
            }


         

            OcrResult result = new OcrResult()
            {
                MediaFileName = fileName,
                ResultType = RecogResultTypes.Ocr
            };

            using (Presentation presentation = new Presentation(fileName))
            {
                // region is dereferenced without a null check, so callers must pass one; the
                // returned list is compared against the 1-based SlideNumber below.
                List<int> processPages = ProcessPagesGenerator.GenerateProcessPages(region.SearchablePages, presentation.Slides.Count, region.Step);


                foreach (ISlide slide in presentation.Slides)
                {
                    // Slides not in processPages get no OcrPage at all.
                    if (!processPages.Contains(slide.SlideNumber)) continue;

                    // Gathers the whole text of each non-blank portion for this slide's PlainText,
                    // independent of whether it matched.
                    List<string> text = new List<string>();

                    IEnumerable<ITextFrame> allTextBoxes = SlideUtil.GetAllTextBoxes(slide);
                    foreach (ITextFrame textFrame in allTextBoxes)
                    {
                        foreach (IParagraph iParagraph in textFrame.Paragraphs)
                        {
                            Paragraph paragraph = (Paragraph)iParagraph;
                            foreach (IPortion iPortion in paragraph.Portions)
                            {
                                Portion portion = (Portion)iPortion;
                                if (!string.IsNullOrWhiteSpace(portion.Text))
                                {
                                    text.Add(portion.Text);
                                    // A portion can hold several lines; blank lines are dropped
                                    // and the rest are trimmed before matching.
                                    List<string> textByLine = portion.Text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                                    foreach (string s in textByLine)
                                    {
                                        List<OcrLine> lines = ProcessRegex(patterns, s, ignoreEmptyAlternatives, null, null, stopOnFirst);
                                        if (lines != null && lines.Any())
                                        {
                                            lines.ForEach(p =>
                                            {
                                                // Slide numbers are 1-based, so slide 3 becomes
                                                // PageIndex 2; a BaseWeight of 5 gives Confidence
                                                // 105.
                                                alternatives.Add(new Alternative()
                                                {
                                                    FileNameFull = fileName,
                                                    PageIndex = slide.SlideNumber - 1,
                                                    Value = p.Text,
                                                    Confidence = 100 + p.BaseWeight
                                                });
                                            });
                                            if (stopOnFirst)
                                            {
                                                // The page added here holds only the portions read
                                                // up to and including the matching one, not the
                                                // whole slide.
                                                result.Pages.Add(new OcrPage() { PageIndex = slide.SlideNumber - 1, PlainText = string.Join(Environment.NewLine, text) });
                                                return (alternatives, result);
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }

                    // Reached for every processed slide, including slides without text, which get
                    // an empty PlainText.
                    result.Pages.Add(new OcrPage() { PageIndex = slide.SlideNumber - 1, PlainText = string.Join(Environment.NewLine, text) });
                }
            }

            // Callers see null rather than an empty list when nothing matched, while the OcrResult
            // is still returned.
            if (!alternatives.Any())
            {
                alternatives = null;
            }

            return (alternatives, result);
        }
    }
}
