/*
 * Reads a TF-IDF definition, checks it, and turns text into a dense vector of length Size.
 * Transform lowercases the text when configured, and Terms yields word or character n-grams from
 * it. Transform counts only n-grams found in the vocabulary and weights each count, raw or as 1 +
 * ln(count), by its idf. It then divides the vector by its L2 or L1 norm. Text with no known terms
 * yields an all-zero vector.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.SelectionListModel;

/// <summary>
/// tfidf.json: the TF-IDF vectorizer the SVM was trained with, replayed in C# the way
/// scikit-learn's TfidfVectorizer computes it (token pattern, n-grams, sublinear tf, idf, L2).
/// </summary>
public sealed class TextFeatures
{
    /// <summary>
    /// Defaults apply to members absent from the JSON.
    /// </summary>
    private sealed class Definition
    {
        public string ModelId { get; set; } = "";
        public string[] Classes { get; set; } = [];
        public string Analyzer { get; set; } = "word";
        public int[] NgramRange { get; set; } = [1, 1];
        public bool Lowercase { get; set; } = true;
        public bool SublinearTf { get; set; }
        public string Norm { get; set; } = "l2";
        /// <summary>
        /// The default pattern takes runs of two or more word characters as words.
        /// </summary>
        public string TokenPattern { get; set; } = @"(?u)\b\w\w+\b";
        public Dictionary<string, int> Vocabulary { get; set; } = new(StringComparer.Ordinal);
        public double[] Idf { get; set; } = [];
    }

    private readonly Definition definition;
    private readonly Regex tokens;
    private readonly Dictionary<string, int> vocabulary;

    public string ModelId => definition.ModelId;
    public string[] Classes => definition.Classes;
    public int Size => definition.Idf.Length;

    public TextFeatures(byte[] bytes)
    {
        definition = JsonSerializer.Deserialize<Definition>(bytes, ModelJson.Options) ?? throw new InvalidDataException("INVALID_TFIDF");
        var range = definition.NgramRange;
        // NgramRange must be [min, max] with 1 ≤ min ≤ max, and vocabulary indices must be
        // distinct and inside the idf array.
        if (range is not { Length: 2 } || range[0] < 1 || range[1] < range[0] || definition.Idf.Length == 0 ||
            definition.Analyzer is not ("word" or "char" or "char_wb") || definition.Norm is not ("l2" or "l1" or "none") ||
            definition.Vocabulary.Values.Any(i => i < 0 || i >= definition.Idf.Length) ||
            definition.Vocabulary.Values.Distinct().Count() != definition.Vocabulary.Count ||
            definition.Idf.Any(v => !double.IsFinite(v)))
            throw new InvalidDataException("INVALID_TFIDF");
        // Python's "(?u)" flag is the default in .NET, so it is dropped.
        tokens = new Regex(definition.TokenPattern.Replace("(?u)", ""), RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
        vocabulary = new Dictionary<string, int>(definition.Vocabulary, StringComparer.Ordinal);
    }

    public double[] Transform(string text)
    {
        var counts = new Dictionary<int, int>();
        foreach (var term in Terms(definition.Lowercase ? text.ToLowerInvariant() : text))
            if (vocabulary.TryGetValue(term, out var index))
                counts[index] = counts.GetValueOrDefault(index) + 1;
        var vector = new double[Size];
        foreach (var (index, count) in counts)
            vector[index] = (definition.SublinearTf ? 1 + Math.Log(count) : count) * definition.Idf[index];
        var norm = definition.Norm switch
        {
            "l2" => Math.Sqrt(vector.Sum(v => v * v)),
            "l1" => vector.Sum(Math.Abs),
            _ => 1,
        };
        // Norm "none" divides by 1; the positive check leaves an all-zero vector unchanged instead
        // of dividing by zero. With L2, values 3 and 4 have norm 5 and become 0.6 and 0.8.
        if (norm > 0)
            for (var i = 0; i < vector.Length; i++) vector[i] /= norm;
        return vector;
    }

    private IEnumerable<string> Terms(string text)
    {
        int min = definition.NgramRange[0], max = definition.NgramRange[1];
        if (definition.Analyzer == "word")
        {
            // Word n-grams join tokens with one space: "big red car" with range [1, 2] yields
            // "big", "red", "car", "big red", "red car".
            var words = tokens.Matches(text).Select(m => m.Value).ToArray();
            for (var n = min; n <= max; n++)
                for (var i = 0; i + n <= words.Length; i++)
                    yield return string.Join(" ", words, i, n);
            yield break;
        }
        // Character n-grams over whitespace-normalised text; char_wb pads each word with spaces
        // and keeps n-grams inside it.
        var normalised = Regex.Replace(text, @"\s\s+", " ");
        // "char" treats the whole text as one part; "char_wb" splits on spaces and pads each word
        // as " word ".
        var parts = definition.Analyzer == "char" ? [normalised] : normalised.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => " " + w + " ").ToArray();
        foreach (var part in parts)
            for (var n = min; n <= max; n++)
            {
                for (var i = 0; i + n <= part.Length; i++) yield return part.Substring(i, n);
                // A padded word shorter than n yields nothing for any larger n either, so it is
                // left early: " ab " with range [2, 5] yields " a", "ab", "b ", " ab", "ab ", " ab
                // " and stops at n = 5.
                if (definition.Analyzer == "char_wb" && part.Length < n) break;
            }
    }
}
