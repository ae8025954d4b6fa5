/*
 * Defines the records that carry a document through matching: sparse features as index/value
 * pairs, a pair of feature vectors (words only, and words plus characters), and a prepared
 * document that bundles identity, text, features and catalog scores with optional layout-based
 * variants.
 */
namespace Brateria.Enterprise.ContentMatching;

public readonly record struct SparseFeature(int Index, float Value);

public sealed record DocumentFeatures(
    IReadOnlyList<SparseFeature> Words,
    IReadOnlyList<SparseFeature> WordsAndCharacters);

public sealed record PreparedDocument
{
    /// <summary>
    /// The three layout arguments are optional and default to null, in which case the Best*
    /// properties below return the plain-text values.
    /// </summary>
    public PreparedDocument(
        string Id,
        string Path,
        string? Label,
        string Text,
        DocumentFeatures Features,
        double[] CatalogScores,
        DocumentFeatures? LayoutFeatures = null,
        double[]? LayoutCatalogScores = null,
        LayoutDocument? Layout = null)
    {
        this.Id = Id;
        this.Path = Path;
        this.Label = Label;
        this.Text = Text;
        this.Features = Features;
        this.CatalogScores = CatalogScores;
        this.LayoutFeatures = LayoutFeatures;
        this.LayoutCatalogScores = LayoutCatalogScores;
        this.Layout = Layout;
    }

    public string Id { get; init; }

    public string Path { get; init; }

    public string? Label { get; init; }

    public string Text { get; init; }

    public DocumentFeatures Features { get; init; }

    public double[] CatalogScores { get; init; }

    public DocumentFeatures? LayoutFeatures { get; init; }

    public double[]? LayoutCatalogScores { get; init; }

    public LayoutDocument? Layout { get; init; }

    /// <summary>
    /// Falls back to the plain-text features when no layout features were supplied, so callers get
    /// one vector set without checking which one is set.
    /// </summary>
    public DocumentFeatures BestLayoutFeatures => LayoutFeatures ?? Features;

    /// <summary>
    /// Same fallback for scores: the layout-based catalog scores when present, otherwise the plain
    /// ones.
    /// </summary>
    public double[] BestLayoutCatalogScores => LayoutCatalogScores ?? CatalogScores;

    /// <summary>
    /// Allows positional deconstruction into all nine values, in the constructor's parameter order,
    /// including the layout values that may be null.
    /// </summary>
    public void Deconstruct(
        out string Id,
        out string Path,
        out string? Label,
        out string Text,
        out DocumentFeatures Features,
        out double[] CatalogScores,
        out DocumentFeatures? LayoutFeatures,
        out double[]? LayoutCatalogScores,
        out LayoutDocument? Layout)
    {
        Id = this.Id;
        Path = this.Path;
        Label = this.Label;
        Text = this.Text;
        Features = this.Features;
        CatalogScores = this.CatalogScores;
        LayoutFeatures = this.LayoutFeatures;
        LayoutCatalogScores = this.LayoutCatalogScores;
        Layout = this.Layout;
    }
}
