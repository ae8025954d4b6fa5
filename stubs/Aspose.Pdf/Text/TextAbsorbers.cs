// Stand-in for Aspose.Pdf.Text: text absorbers. The text, and the words with their positions, are read by PdfPig.
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig.Content;

namespace Aspose.Pdf.Text
{
    public sealed class TextExtractionOptions
    {
        public enum TextFormattingMode
        {
            Pure = 0,
            Raw = 1,
            Flatten = 2
        }

        public TextExtractionOptions(TextFormattingMode formattingMode)
        {
            FormattingMode = formattingMode;
        }

        public TextFormattingMode FormattingMode { get; set; }
    }

    public sealed class TextSearchOptions
    {
        public TextSearchOptions(bool isRegularExpressionUsed)
        {
            IsRegularExpressionUsed = isRegularExpressionUsed;
        }

        public bool IsRegularExpressionUsed { get; set; }
    }

    /// <summary>Collects the text of the pages it visits.</summary>
    public sealed class TextAbsorber
    {
        private readonly StringBuilder _text = new();

        public TextAbsorber()
            : this(new TextExtractionOptions(TextExtractionOptions.TextFormattingMode.Pure))
        {
        }

        public TextAbsorber(TextExtractionOptions extractionOptions)
        {
            ExtractionOptions = extractionOptions;
        }

        public TextExtractionOptions ExtractionOptions { get; set; }

        public string Text => _text.ToString();

        public void Visit(Page page)
        {
            if (_text.Length > 0)
            {
                _text.AppendLine();
            }
            // ExtractionOptions.FormattingMode is ignored here, and every page is read in PdfPig's
            // content order. In Aspose, the mode changes how the extracted text is laid out.
            _text.Append(PdfBackend.ReadText(page));
        }

        public void Visit(Document document)
        {
            foreach (var page in document.Pages)
            {
                Visit(page);
            }
        }
    }

    /// <summary>Finds text fragments (all words, or the matches of a phrase or regular expression) with
    /// their rectangles on the pages it visits.</summary>
    public sealed class TextFragmentAbsorber
    {
        private readonly string _phrase;

        public TextFragmentAbsorber()
            : this(null, new TextSearchOptions(false))
        {
        }

        public TextFragmentAbsorber(string phrase)
            : this(phrase, new TextSearchOptions(false))
        {
        }

        public TextFragmentAbsorber(string phrase, TextSearchOptions textSearchOptions)
        {
            _phrase = phrase;
            TextSearchOptions = textSearchOptions ?? new TextSearchOptions(false);
        }

        public TextSearchOptions TextSearchOptions { get; set; }

        public TextFragmentCollection TextFragments { get; private set; } = new();

        /// <summary>Forgets the fragments found so far.</summary>
        public void Reset()
        {
            TextFragments = new TextFragmentCollection();
        }

        public void Visit(Page page)
        {
            using var pig = PdfBackend.OpenPig(page.Owner);
            var pigPage = pig.GetPage(page.Number);
            var words = pigPage.GetWords().ToList();
            if (string.IsNullOrEmpty(_phrase))
            {
                // Without a phrase every word is a fragment.
                foreach (var word in words)
                {
                    TextFragments.Add(TextFragment.FromLetters(word.Text, word.Letters, page));
                }
                return;
            }

            // The page text is the words joined by spaces; each character keeps its letter, so a match
            // gets the rectangle of the letters it covers.
            var text = new StringBuilder();
            var letters = new List<Letter>();
            foreach (var word in words)
            {
                if (text.Length > 0)
                {
                    text.Append(' ');
                    letters.Add(null);
                }
                foreach (var letter in word.Letters)
                {
                    text.Append(letter.Value);
                    for (var i = 0; i < letter.Value.Length; i++)
                    {
                        letters.Add(letter);
                    }
                }
            }
            var pattern = TextSearchOptions.IsRegularExpressionUsed ? _phrase : Regex.Escape(_phrase);
            foreach (Match match in Regex.Matches(text.ToString(), pattern, RegexOptions.None, TimeSpan.FromSeconds(10)))
            {
                if (match.Length == 0)
                {
                    continue;
                }
                var matched = letters.Skip(match.Index).Take(match.Length).Where(l => l != null).Distinct().ToList();
                if (matched.Count > 0)
                {
                    TextFragments.Add(TextFragment.FromLetters(match.Value, matched, page));
                }
            }
        }

        public void Visit(Document document)
        {
            foreach (var page in document.Pages)
            {
                Visit(page);
            }
        }
    }

    public sealed class TextFragmentCollection : IEnumerable<TextFragment>
    {
        private readonly List<TextFragment> _fragments = new();

        public int Count => _fragments.Count;

        /// <summary>Fragments are numbered from 1, as in Aspose.</summary>
        public TextFragment this[int index] => _fragments[index - 1];

        public void Add(TextFragment fragment) => _fragments.Add(fragment);

        public void Remove(TextFragment fragment) => _fragments.Remove(fragment);

        public IEnumerator<TextFragment> GetEnumerator() => _fragments.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
