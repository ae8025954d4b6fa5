/*
 * Turns free text, and optionally the positioned words of a layout, into two hashed sparse vectors
 * for matching. Text is lowercased, stripped of accents and punctuation, split into tokens without
 * stop words, and hashed into unigram and bigram features. A second vector adds character 3- to
 * 5-gram features and, when the layout has spatial text, first-page position, size and page-count
 * features. Feature indices come from a 32-bit FNV-1a hash masked to FeatureDimension buckets, and
 * both vectors get sublinear weighting and unit length before return.
 */
using System.Globalization;
using System.Text;

namespace Brateria.Enterprise.ContentMatching;

public sealed record LexicalFeatureOptions(
    float WordBigramWeight = 0.75f,
    float CharacterNgramWeight = 0.15f,
    float LayoutScale = 1.0f)
{
    internal void Validate()
    {
        ValidateWeight(WordBigramWeight, nameof(WordBigramWeight));
        ValidateWeight(CharacterNgramWeight, nameof(CharacterNgramWeight));
        ValidateWeight(LayoutScale, nameof(LayoutScale));
    }

    private static void ValidateWeight(float value, string name)
    {
        // Each weight must be finite and within 0 to 4 inclusive; 0 is allowed and turns that
        // feature family off in Extract.
        if (!float.IsFinite(value) || value is < 0f or > 4f)
        {
            throw new ArgumentOutOfRangeException(name, "Feature weights must be finite and between 0 and 4.");
        }
    }
}

public sealed class LexicalFeatureExtractor
{
    /// <summary>
    /// Must stay a power of two: the hashes mask with FeatureDimension - 1, giving indices 0 to
    /// 131071.
    /// </summary>
    public const int FeatureDimension = 131072;
    public const int MaximumDocumentCharacters = 20_000;
    private const int MaximumCharacterFeatures = 10_000;
    /// <summary>
    /// Caps the first-page tokens that get layout features, counted across all words of the page.
    /// </summary>
    private const int MaximumLayoutTokens = 800;
    private readonly LexicalFeatureOptions _options;

    /// <summary>
    /// Matched against tokens after Normalize, so entries must be lowercase and accent-free to have
    /// any effect.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "de", "het", "een", "en", "van", "in", "op", "te", "ten", "ter", "aan", "met", "voor", "tot",
        "is", "zijn", "worden", "wordt", "dat", "die", "der", "des", "bij", "of", "ook", "als", "naar",
        "door", "uit", "over", "per", "om", "dit", "deze", "er", "niet", "was", "heeft", "hebben",
    };

    public LexicalFeatureExtractor(LexicalFeatureOptions? options = null)
    {
        _options = options ?? new LexicalFeatureOptions();
        // Validation runs here, so an invalid option set fails at construction rather than at the
        // first Extract.
        _options.Validate();
    }

    public DocumentFeatures Extract(string? text) =>
        Extract(text, layout: null);

    public DocumentFeatures Extract(string? text, LayoutDocument? layout)
    {
        var normalized = Normalize(text);
        // Truncation happens after normalization, so the limit counts normalized characters, and
        // both word and character features see only this prefix.
        if (normalized.Length > MaximumDocumentCharacters)
        {
            normalized = normalized[..MaximumDocumentCharacters];
        }

        var words = TokenizeNormalized(normalized).Take(4_000).ToArray();

        var word = new Dictionary<int, float>();
        for (var index = 0; index < words.Length; index++)
        {
            // The "w:" and "b:" prefixes keep unigram and bigram strings apart before hashing;
            // e.g. tokens "alpha" and "beta" add w:alpha and w:beta at 1 and b:alpha_beta at the
            // default 0.75.
            Add(word, Hash("w:" + words[index]), 1f);
            if (index > 0 && _options.WordBigramWeight > 0)
            {
                Add(word, Hash("b:" + words[index - 1] + "_" + words[index]), _options.WordBigramWeight);
            }
        }

        // Copies the word features, so the returned word vector excludes character and layout
        // features while the combined one holds all of them.
        var combined = new Dictionary<int, float>(word);
        if (_options.CharacterNgramWeight > 0)
        {
            // Space padding lets n-grams mark word starts and ends; an n-gram is skipped only when
            // it both starts and ends with a space. Hashes go into a set, so each distinct n-gram
            // counts once regardless of how often it occurs.
            var characters = ToCharacterText(normalized);
            var hashes = new HashSet<int>();

            // Lengths run 3, then 4, then 5, and both loops stop at 10,000 distinct hashes, so a
            // long document may end up with only 3-grams.
            for (var length = 3; length <= 5 && hashes.Count < MaximumCharacterFeatures; length++)
            {
                for (var start = 0; start + length <= characters.Length && hashes.Count < MaximumCharacterFeatures; start++)
                {
                    var slice = characters.AsSpan(start, length);
                    if (slice[0] != ' ' || slice[^1] != ' ')
                    {
                        // Seeding with the length gives each n-gram length its own hash family.
                        hashes.Add(Hash(slice, unchecked((uint)(2166136261 + length))));
                    }
                }
            }

            foreach (var hash in hashes)
            {
                Add(combined, hash, _options.CharacterNgramWeight);
            }
        }

        // Layout features go only into the combined vector, and only when the layout has spatial
        // text and LayoutScale is positive.
        if (layout?.HasSpatialText == true && _options.LayoutScale > 0)
        {
            AddLayoutFeatures(combined, layout);
        }

        return new(
            ToSublinearVector(word),
            ToSublinearVector(combined));
    }

    private void AddLayoutFeatures(Dictionary<int, float> combined, LayoutDocument layout)
    {
        // Only non-blank words on page index 0 are used, sorted top-to-bottom then left-to-right,
        // so the token cap keeps the earliest words in that order.
        var firstPage = layout.Words
            .Where(word => word.PageIndex == 0 && !string.IsNullOrWhiteSpace(word.Text))
            .OrderBy(word => word.Top)
            .ThenBy(word => word.Left)
            .ToArray();

        if (firstPage.Length == 0)
        {
            return;
        }

        var heights = firstPage
            .Select(word => Math.Clamp(word.Height, 0, 1))
            .Where(height => height > 0.001)
            .OrderBy(height => height)
            .ToArray();
        // Takes the upper-middle height, e.g. 4 heights give index 2; 0.01 is used when no height
        // exceeds 0.001. With a median of 0.02 the threshold is 0.028, and it never drops below
        // 0.015.
        var median = heights.Length == 0 ? 0.01 : heights[heights.Length / 2];
        var largeThreshold = Math.Max(0.015, median * 1.4);
        var layoutTokenCount = 0;

        foreach (var word in firstPage)
        {
            var quality = NormalizeConfidence(word.Confidence);
            // Centers fall into 3 columns and 5 rows; e.g. CenterX 0.5 gives column 1 and CenterY
            // 0.95 gives row 4, and clamping pulls out-of-range centers into the edge buckets.
            var xBucket = Math.Clamp((int)(word.CenterX * 3), 0, 2);
            var yBucket = Math.Clamp((int)(word.CenterY * 5), 0, 4);
            var topWord = word.CenterY < 0.35;
            // Compares the unclamped height with the threshold.
            var largeWord = word.Height >= largeThreshold;

            foreach (var token in Tokenize(word.Text))
            {
                // Every token gets a position-free and a position-bucketed feature, plus top and
                // large variants when they apply, each scaled by LayoutScale and the word's
                // confidence.
                Add(combined, Hash("lp:first:" + token), 0.35f * _options.LayoutScale * quality);
                Add(combined, Hash($"lp:first:y{yBucket}:x{xBucket}:{token}"), 0.8f * _options.LayoutScale * quality);

                if (topWord)
                {
                    Add(combined, Hash("lp:first:top:" + token), 0.75f * _options.LayoutScale * quality);
                }

                if (largeWord)
                {
                    Add(combined, Hash("lp:first:large:" + token), 1.0f * _options.LayoutScale * quality);
                }

                layoutTokenCount++;
                // The cap is checked after each token and again after the inner loop, so no more
                // than 800 tokens are added.
                if (layoutTokenCount >= MaximumLayoutTokens)
                {
                    break;
                }
            }

            if (layoutTokenCount >= MaximumLayoutTokens)
            {
                break;
            }
        }

        // Bucket labels let similar page and word counts share an index; these two features ignore
        // confidence, and the word count is of first-page words, not of capped tokens.
        Add(combined, Hash("ls:pages:" + PageCountBucket(layout.PageCount)), 0.75f * _options.LayoutScale);
        Add(combined, Hash("ls:first-page-words:" + CountBucket(firstPage.Length)), 0.5f * _options.LayoutScale);
    }

    private static float NormalizeConfidence(double confidence)
    {
        // Non-finite or non-positive confidence counts as full weight 1. Values above 1 are read
        // as percentages, e.g. 85 becomes 0.85, and the result is kept within 0.25 to 1, so 0.1
        // gives 0.25 and 150 gives 1.
        if (!double.IsFinite(confidence) || confidence <= 0)
        {
            return 1f;
        }

        if (confidence > 1.0)
        {
            confidence /= 100.0;
        }

        return (float)Math.Clamp(confidence, 0.25, 1.0);
    }

    /// <summary>
    /// Zero or negative page counts fall into the "1" bucket.
    /// </summary>
    private static string PageCountBucket(int pageCount) =>
        pageCount switch
        {
            <= 1 => "1",
            <= 3 => "2-3",
            <= 10 => "4-10",
            _ => "11+",
        };

    private static string CountBucket(int count) =>
        count switch
        {
            < 50 => "0-49",
            < 150 => "50-149",
            < 400 => "150-399",
            _ => "400+",
        };

    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Decomposition splits accented letters so their combining marks can be dropped ("é"
        // becomes "e"); letters and digits are kept and each run of other characters becomes one
        // space. previousWasSpace starts true so leading separators vanish, and Trim removes a
        // trailing one; e.g. " Café-Nr. 12!" gives "cafe nr 12".
        var decomposed = value.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        // Sets capacity only; truncation to MaximumDocumentCharacters happens in Extract.
        var builder = new StringBuilder(Math.Min(decomposed.Length, MaximumDocumentCharacters));
        var previousWasSpace = true;

        foreach (var character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
                previousWasSpace = false;
            }
            else if (!previousWasSpace)
            {
                builder.Append(' ');
                previousWasSpace = true;
            }
        }

        return builder.ToString().Trim().Normalize(NormalizationForm.FormC);
    }

    public static IEnumerable<string> Tokenize(string? value)
    {
        return TokenizeNormalized(Normalize(value));
    }

    /// <summary>
    /// Returns exactly what Normalize returns.
    /// </summary>
    public static string NormalizeForContentHash(string? value) => Normalize(value);

    private static IEnumerable<string> TokenizeNormalized(string normalized)
    {
        foreach (var token in normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Single-character tokens and stop words are dropped.
            if (token.Length >= 2 && !StopWords.Contains(token))
            {
                yield return token;
            }
        }
    }

    private static string ToCharacterText(string normalized) => " " + normalized + " ";

    private static IReadOnlyList<SparseFeature> ToSublinearVector(Dictionary<int, float> values)
    {
        if (values.Count == 0)
        {
            // An empty map yields an empty vector, avoiding a zero-norm division.
            return [];
        }

        var vector = new List<SparseFeature>(values.Count);
        double norm = 0;

        foreach (var (index, count) in values)
        {
            // Counts above 1 are damped to 1 + ln(count), e.g. 3 becomes about 2.10; values at or
            // below 1, such as a lone bigram weight of 0.75, stay unchanged. The vector is then
            // scaled to unit length.
            var value = count <= 1 ? count : 1 + MathF.Log(count);
            vector.Add(new(index, value));
            norm += value * value;
        }

        var scale = Math.Sqrt(norm);
        if (scale > 0)
        {
            for (var index = 0; index < vector.Count; index++)
            {
                vector[index] = vector[index] with { Value = (float)(vector[index].Value / scale) };
            }
        }

        // The returned features are in ascending index order.
        vector.Sort((left, right) => left.Index.CompareTo(right.Index));
        return vector;
    }

    /// <summary>
    /// Accumulates weights, so repeated tokens and hash collisions sum into one index.
    /// </summary>
    private static void Add(Dictionary<int, float> values, int index, float value) =>
        values[index] = values.TryGetValue(index, out var current) ? current + value : value;

    private static int Hash(string value)
    {
        unchecked
        {
            // 32-bit FNV-1a over UTF-16 code units, masked to the low 17 bits; unchecked lets the
            // multiply wrap.
            uint hash = 2166136261;
            foreach (var ch in value)
            {
                hash ^= ch;
                hash *= 16777619;
            }

            return (int)(hash & (FeatureDimension - 1));
        }
    }

    private static int Hash(ReadOnlySpan<char> value, uint seed)
    {
        unchecked
        {
            // Same loop, but starting from a caller-supplied seed instead of the fixed offset
            // basis.
            uint hash = seed;
            foreach (var ch in value)
            {
                hash ^= ch;
                hash *= 16777619;
            }

            return (int)(hash & (FeatureDimension - 1));
        }
    }
}
