namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>
/// Record equality compares the list properties by reference, so sources with the same path
/// contents differ unless they share list instances. GroupId and GroupText start null, unlike the
/// empty-string keys.
/// </summary>
internal sealed record OptimizedSourceDocument(
    string Id,
    string Label,
    string Text,
    IReadOnlyList<string> Paths,
    IReadOnlyList<string> PendingPaths)
{
    /// <summary>
    /// Stable source-page anchor for page-backed rows. It lets every split that
    /// contains any page from this source reconstruct the exact model input.
    /// </summary>
    public string GroupId { get; init; }

    /// <summary>
    /// Backward-compatible single grouping key. Optional companion keys share
    /// the same source rows but stay in every split that contains them.
    /// </summary>
    public string GroupKey { get; init; } = "";

    /// <summary>Every stable companion, column, header-row, or alias key.</summary>
    public IReadOnlyList<string> GroupKeys { get; init; } = [];

    /// <summary>Normalized anchor pages used by text-only training rows.</summary>
    public string GroupText { get; init; }

    /// <summary>Deprecated exact key split routing. Page pointers always use GroupId.</summary>
    public string SplitKey { get; init; } = "";

    /// <summary>Every key whose rows must remain in the same split.</summary>
    public IReadOnlyList<string> SplitKeys { get; init; } = [];

    /// <summary>
    /// Defaults to original-pages-v1 when an initializer leaves it unset.
    /// </summary>
    public string InputRecipeVersion { get; init; } = "original-pages-v1";

    public bool IndependentLabelReview { get; init; }
}
