using Brateria.Enterprise.Activities.Extraction.Settings.Databases;

namespace Brateria.Enterprise.Activities.Extraction;

/// <summary>
/// A dictionary entry found in a text: the entry, the text as the dictionary search prepared it,
/// and the first position of the entry's search key in that text.
/// </summary>
public class DictionaryMatchResult
{
    public DictionaryData Match { get; set; }
    public string ProcessedText { get; set; }
    public int Index { get; set; }
}
