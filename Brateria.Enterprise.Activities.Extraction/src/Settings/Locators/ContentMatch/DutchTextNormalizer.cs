using System.Collections.Generic;
using Brateria.Enterprise.ContentMatching;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;

/// <summary>
/// Dutch text normalisation for lexical matching: lower case, accents stripped, separators
/// collapsed; tokens drop one-character words and Dutch stop words. The same rules as the
/// adaptive lexical model's feature extractor, so both see the same terms.
/// </summary>
public static class DutchTextNormalizer
{
    public static string Normalize(string? text) => LexicalFeatureExtractor.Normalize(text);

    public static IEnumerable<string> Tokenize(string? text) => LexicalFeatureExtractor.Tokenize(text);
}
