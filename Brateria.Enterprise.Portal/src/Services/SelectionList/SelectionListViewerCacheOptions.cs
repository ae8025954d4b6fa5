/*
 * Holds a settable root folder path for the viewer cache.
 */
namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed class SelectionListViewerCacheOptions
{
    /// <summary>
    /// Defaults to a fixed Windows path unless set.
    /// </summary>
    public string RootPath { get; set; } = @"C:\Brateria\Working_Inventory\_viewer-cache";
}
