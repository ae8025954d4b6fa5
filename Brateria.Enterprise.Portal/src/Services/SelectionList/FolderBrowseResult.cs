/*
 * Describes a folder-browser read: a page of folder rows with per-state counts, a breadcrumb
 * trail, collections, aggregate counts and status flags.
 */
namespace Brateria.Enterprise.Portal.Services.SelectionList;

/// <summary>
/// Result model for Portal folder-browser selection-list reads.
/// </summary>
public sealed record FolderOverviewCounts(long Ready = 0, long Processing = 0, long Completed = 0)
{
    /// <summary>
    /// Computed on each read from the three counts, so it always matches them; with defaults it is
    /// 0.
    /// </summary>
    public long Total => Ready + Processing + Completed;
}

public sealed record FolderOverviewRow(
    long Id,
    string Name,
    string Path,
    string Collection,
    long Ready,
    long Processing,
    long Completed,
    int Children)
{
    public long Total => Ready + Processing + Completed;
}

public sealed record FolderOverviewCrumb(long Id, string Name);

public sealed record FolderOverviewCollection(long Id, string Name);

public sealed class FolderBrowseResult
{
    public List<FolderOverviewRow> Items { get; set; } = [];

    public List<FolderOverviewCrumb> Breadcrumbs { get; set; } = [];

    public List<FolderOverviewCollection> Collections { get; set; } = [];

    public FolderOverviewCounts Totals { get; set; } = new();

    /// <summary>
    /// Set independently of Totals, whose sum is a long; nothing here keeps the two in step.
    /// </summary>
    public int Total { get; set; }

    public int Page { get; set; } = 1;

    public bool Initialized { get; set; }

    public bool Updating { get; set; }

    /// <summary>
    /// Null until assigned.
    /// </summary>
    public DateTime? CalculatedAt { get; set; }
}
