/*
 * Searches a presentation file, loaded with Aspose.Slides, for text in one of two ways: a plain
 * substring test or a caller-supplied Regex. Both methods walk each slide, then the text frames
 * found on it, then their paragraphs and formatting portions, and stop at the first hit. No state
 * is shared between calls, since each call opens and disposes its own Presentation.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Aspose.Slides;
using Aspose.Slides.Util;

namespace Brateria.Enterprise.Activities.FileConverter
{
    public class PptAnalyzer
    {
        /// <summary>
        /// Case-sensitive ordinal substring search within each text portion, so text split across
        /// portions of a paragraph is not found; empty file name or text yields false.
        /// </summary>
        public bool TextExists(string fileName, string text)
        {
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(text))
            {
                return false;
            }
            // The file is opened only after the argument checks pass, and the using block disposes
            // the presentation on every return path, including the early one.
            using (Presentation presentation = new Presentation(fileName))
            {
            foreach (ISlide iSlide in presentation.Slides)
            {
                foreach (ITextFrame iTextBox in SlideUtil.GetAllTextBoxes(iSlide))
                {

                    foreach (IParagraph paragraph in iTextBox.Paragraphs)
                    {
                        // The cast to the concrete Paragraph throws InvalidCastException for any
                        // other IParagraph implementation.
                        Paragraph paragraph1 = (Paragraph)paragraph;
                       
                        foreach (IPortion portion in paragraph1.Portions)
                        {
                           
                            Portion portion1 = (Portion)portion;
                            if (portion1.Text.Contains(text))
                            {
                                // Returning here skips the remaining slides, so the position of
                                // the first hit sets how much work a call does.
                                return true;
                            }
                        }
                    }
                }
            }
            }
            return false;
        }
        /// <summary>
        /// Each portion is matched on its own, so a pattern spanning formatting runs does not
        /// match; an empty file name yields false.
        /// </summary>
        public bool RegexExists(string fileName, Regex pattern)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }
            using (Presentation presentation = new Presentation(fileName))
            {
            foreach(ISlide iSlide in presentation.Slides)
            {
                foreach (ITextFrame iTextBox in SlideUtil.GetAllTextBoxes(iSlide))
                {
                    foreach (IParagraph paragraph in iTextBox.Paragraphs)
                    {
                        Paragraph paragraph1 = (Paragraph)paragraph;

                        foreach (IPortion portion in paragraph1.Portions)
                        {
                            Portion portion1 = (Portion)portion;
                            // Each portion's text is written to standard output before it is
                            // tested, up to and including the matching one.
                            Console.WriteLine(portion1.Text);
                            if (pattern.IsMatch(portion1.Text))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            }
                    // False also covers a presentation with no text frames or only empty portions.
                    return false;
        }
    }
}
