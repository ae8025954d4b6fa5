using Brateria.Enterprise.SelectionListModel;

namespace Brateria.Enterprise.SelectionListBuilder;

/// <summary>
/// One document to import: its text, process label, source and optional physical pages, whose
/// joined text must equal Text.
/// </summary>
public sealed record ImportDocument(
    string Text,
    string Label,
    string Source,
    string? GroupId = null,
    IReadOnlyDictionary<int, string>? Pages = null,
    string? WorkProcessKey = null);

/// <summary>
/// BatchId is null when nothing new was stored.
/// </summary>
public sealed record ImportResult(int Imported, int Duplicates, string? BatchId);

/// <summary>
/// The rows of one dataset role with the identity of their content.
/// </summary>
public sealed record DatasetSnapshot(string DatasetId, List<DatasetRow> Rows);

/// <summary>
/// One stored document of a dataset batch. TextPath is relative to its batch folder on disk and
/// absolute once read.
/// </summary>
public sealed class DatasetRow
{
    public string Id { get; set; } = "";
    public string TextPath { get; set; } = "";
    public string TextHash { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string Label { get; set; } = "";
    public string Role { get; set; } = "";
    public string? Source { get; set; }
    public string? GroupId { get; set; }
    public string? WorkProcessKey { get; set; }
    public string? ExtractionProfile { get; set; }
    /// <summary>Characters per physical page, in page order.</summary>
    public Dictionary<int, int>? PageLengths { get; set; }

    /// <summary>
    /// Splits the stored text back into its pages, which were joined by a blank line
    /// (ModelCatalogMatcher.Text). Without page lengths the whole text is page 1.
    /// </summary>
    public Dictionary<int, string> ReadPages(string text)
    {
        if (PageLengths is null || PageLengths.Count == 0) return new() { [1] = text };
        var pages = new Dictionary<int, string>();
        var position = 0;
        foreach (var (page, length) in PageLengths.OrderBy(p => p.Key))
        {
            if (page < 1 || length < 0 || position + length > text.Length) throw new InvalidDataException("DATASET_PAGE_METADATA_MISMATCH");
            pages[page] = text.Substring(position, length);
            position += length + 2;
        }
        if (ModelCatalogMatcher.Text(pages) != text) throw new InvalidDataException("DATASET_PAGE_METADATA_MISMATCH");
        return pages;
    }
}

/// <summary>
/// manifest.json of one imported batch.
/// </summary>
public sealed class DatasetBatch
{
    public int Schema { get; set; } = 1;
    public string Id { get; set; } = "";
    public string TextProfile { get; set; } = "";
    public string? ExtractionProfile { get; set; }
    public string CatalogHash { get; set; } = "";
    /// <summary>Label folder name to the label it holds.</summary>
    public Dictionary<string, string> LabelFolders { get; set; } = new(StringComparer.Ordinal);
    public List<DatasetRow> Rows { get; set; } = [];
}
