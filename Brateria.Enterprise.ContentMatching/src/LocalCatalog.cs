/*
 * Scores text against a fixed list of labels by keyword overlap, optionally enriched from a JSON
 * catalog file. Load reads definitions through ReadDefinitions and matches them to labels ignoring
 * case. It turns each label into weighted terms, normalized trigger phrases and a mass. Score
 * rates a text against every label in label order, using term hits, page-one layout position, word
 * size and trigger phrases, then divides by the square root of the mass. Describe returns the
 * definition text or a spaced form of the label.
 */
using System.Text.Json;

namespace Brateria.Enterprise.ContentMatching;

public sealed class LocalCatalog
{
    private readonly IReadOnlyList<string> _labels;
    private readonly IReadOnlyList<CatalogEntry> _entries;
    private readonly IReadOnlyList<string> _descriptions;

    private LocalCatalog(IReadOnlyList<string> labels, IReadOnlyList<CatalogEntry> entries, IReadOnlyList<string> descriptions)
    {
        _labels = labels;
        _entries = entries;
        _descriptions = descriptions;
    }

    public static LocalCatalog Load(IReadOnlyList<string> labels, string? catalogPath = null)
    {
        // Ids are matched to labels ignoring case, and two catalog entries whose ids differ only
        // in case make ToDictionary throw.
        var definitions = ReadDefinitions(catalogPath).ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
        var entries = new List<CatalogEntry>(labels.Count);
        var descriptions = new List<string>(labels.Count);
        foreach (var id in labels)
        {
            definitions.TryGetValue(id, out var definition);
            // A label without a definition is described by its id with underscores and hyphens
            // turned into spaces.
            descriptions.Add(definition?.Text ?? id.Replace('_', ' ').Replace('-', ' '));
            var terms = new Dictionary<string, double>(StringComparer.Ordinal);
            // Id words weigh 4 and definition words weigh 1, and AddTerms adds up repeated words.
            // For example, an id that yields two distinct tokens and has no definition gets
            // weights 4 and 4 and a mass of 8.
            AddTerms(terms, id.Replace('_', ' ').Replace('-', ' '), 4);
            if (definition is not null)
            {
                AddTerms(terms, definition.Text, 1);
            }
            // Triggers are normalized the same way as the scored text, and those shorter than
            // three characters are dropped.
            var triggers = definition?.Triggers
                .Select(LexicalFeatureExtractor.Normalize)
                .Where(value => value.Length >= 3)
                .ToArray() ?? [];
            // Mass is at least 1, so the square-root divisor in Score is never zero.
            entries.Add(new CatalogEntry(terms, triggers, Math.Max(1, terms.Values.Sum())));
        }
        return new(labels, entries, descriptions);
    }

    public string Describe(string label)
    {
        for (var index = 0; index < _labels.Count; index++)
        {
            if (string.Equals(_labels[index], label, StringComparison.OrdinalIgnoreCase))
            {
                return _descriptions[index];
            }
        }
        // Labels outside the list fall back to the same spacing rule that Load uses.
        return label.Replace('_', ' ').Replace('-', ' ');
    }

    public double[] Score(string text)
        => Score(text, null);

    public double[] Score(string text, LayoutDocument? layout)
    {
        var normalized = LexicalFeatureExtractor.Normalize(text);
        var tokens = new HashSet<string>(LexicalFeatureExtractor.Tokenize(normalized), StringComparer.Ordinal);
        // Without a layout, pageOne is empty, so only plain token matches and triggers add to the
        // score.
        var pageOne = layout?.Words.Where(word => word.PageIndex == 0).ToArray() ?? [];
        var heights = pageOne.Select(word => word.Height).Where(height => height > 0.001).OrderBy(height => height).ToArray();
        // Heights at or below 0.001 are ignored, and for an even count the upper middle value is
        // used. A median of 0.02 gives a threshold of 0.028.
        var median = heights.Length == 0 ? 0.01 : heights[heights.Length / 2];
        var largeThreshold = Math.Max(0.015, median * 1.4);
        var topTokens = new HashSet<string>(pageOne.Where(word => word.CenterY < 0.35).SelectMany(word => LexicalFeatureExtractor.Tokenize(word.Text)), StringComparer.Ordinal);
        var largeTokens = new HashSet<string>(pageOne.Where(word => word.Height >= largeThreshold).SelectMany(word => LexicalFeatureExtractor.Tokenize(word.Text)), StringComparer.Ordinal);
        var scores = new double[_labels.Count];
        for (var index = 0; index < _entries.Count; index++)
        {
            var entry = _entries[index];
            // Each term counts once per token set however often it occurs, so a single term adds
            // at most 2.75 times its weight.
            foreach (var (term, weight) in entry.Terms)
            {
                if (tokens.Contains(term))
                {
                    scores[index] += weight;
                }
                if (topTokens.Contains(term))
                {
                    scores[index] += weight * .75;
                }
                if (largeTokens.Contains(term))
                {
                    scores[index] += weight;
                }
            }
            foreach (var trigger in entry.Triggers)
            {
                // Triggers match as substrings of the normalized text rather than as whole tokens,
                // and each match adds a flat 8.
                if (normalized.Contains(trigger, StringComparison.Ordinal))
                {
                    scores[index] += 8;
                }
            }
            // A raw score of 8 with a mass of 8 becomes about 2.83, which keeps labels with many
            // terms from winning on size alone.
            scores[index] /= Math.Sqrt(entry.Mass);
        }
        return scores;
    }

    /// <summary>
    /// Returns an empty list for a blank or missing path, or when the root has no processen array.
    /// Malformed JSON throws from JsonDocument.Parse, and entries without an id are skipped.
    /// </summary>
    public static IReadOnlyList<CatalogDefinition> ReadDefinitions(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return [];
        }
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        if (!document.RootElement.TryGetProperty("processen", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        var result = new List<CatalogDefinition>();
        foreach (var item in items.EnumerateArray())
        {
            var id = GetString(item, "id");
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }
            // The id leads the joined text, so Load weighs its words once more at weight 1.
            var parts = new List<string> { id };
            if (item.TryGetProperty("verbatim", out var verbatim))
            {
                parts.Add(GetString(verbatim, "titel"));
                parts.Add(GetString(verbatim, "toelichting"));
                parts.AddRange(GetStrings(verbatim, "voorbeelden"));
            }
            var triggers = new List<string>();
            if (item.TryGetProperty("verrijkt", out var enriched))
            {
                parts.AddRange(GetStrings(enriched, "keywords"));
                triggers.AddRange(GetStrings(enriched, "triggers"));
            }
            result.Add(new(id, string.Join(' ', parts), triggers));
        }
        return result;
    }

    /// <summary>
    /// Yields an empty string for a non-object element, a missing property or a non-string value.
    /// </summary>
    private static string GetString(JsonElement element, string name)
        => element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.String
                ? string.Empty
                : value.GetString() ?? string.Empty;

    /// <summary>
    /// Lazily yields only the non-blank strings of an array property, and nothing otherwise.
    /// </summary>
    private static IEnumerable<string> GetStrings(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
        {
            yield break;
        }
        if (value.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
            {
                yield return item.GetString()!;
            }
        }
    }

    private sealed record CatalogEntry(Dictionary<string, double> Terms, IReadOnlyList<string> Triggers, double Mass);

    /// <summary>
    /// Each occurrence of a token adds the weight again.
    /// </summary>
    private static void AddTerms(Dictionary<string, double> terms, string value, double weight)
    {
        foreach (var token in LexicalFeatureExtractor.Tokenize(value))
        {
            terms[token] = terms.TryGetValue(token, out var current) ? current + weight : weight;
        }
    }
}
