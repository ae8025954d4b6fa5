/*
 * Finds regex matches in a Word document by exporting it as plain text and checking each line. The
 * whole document is treated as a single page with index 0, and its full text is stored as that
 * page before matching starts.
 */
using Brateria.Enterprise.Activities.Recognition;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Aspose.Words;

namespace Brateria.Enterprise.Activities.Extraction;


public class WordReader : BaseTextReader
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
            return (null, null);
        }

        Aspose.Words.Document doc = new Aspose.Words.Document(fileName);



        OcrResult result = new OcrResult()
        {
            MediaFileName = fileName,
            ResultType = RecogResultTypes.Ocr
        };

        // The document has no page split here, so all of its text goes into page 0.
        string text = doc.ToString(SaveFormat.Text);
        result.Pages.Add(new OcrPage() { PageIndex = 0, PlainText = text });

        // Blank lines are dropped and the remaining lines are trimmed before they reach
        // ProcessRegex.
        List<string> textByLine = text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        foreach (string s in textByLine)
        {
            List<OcrLine> lines = ProcessRegex(patterns, s, ignoreEmptyAlternatives, null, null, stopOnFirst);
            if (lines != null)
            {
                lines.ForEach(p =>
                {
                    // Unlike the slide reader, the matched text is trimmed again; a BaseWeight of
                    // 5 gives Confidence 105.
                    alternatives.Add(new Alternative()
                    {
                        FileNameFull = fileName,
                        PageIndex = 0,
                        Value = p.Text.Trim(),
                        Confidence = 100 + p.BaseWeight
                    });
                });
                // Returns at the end of the first line that yields a non-null result; the
                // OcrResult already holds the full text.
                if (stopOnFirst)
                {
                    return (alternatives, result);
                }
            }
        }

        // When nothing matched, the alternatives come back as null rather than an empty list,
        // while the OcrResult is still returned.
        if (!alternatives.Any())
        {
            alternatives = null;
        }

        return (alternatives, result);
    }
}
